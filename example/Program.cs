/*
 * Does the add-in's part in short: opens desktop.settings.yml in the folder given (its defaults
 * point at the local Arc on http://localhost:7070), loads the instances from Arc, logs in with
 * Basic credentials, reads one cell by MDX, writes a new value and reads it back.
 * Usage: mono Example.exe <settings folder> <user> <password> <instance> <cube> <value> <element>...
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Pelbedex.TM1.API;

namespace Pelbedex.TM1.Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var settings = Settings.Open(Path.Combine(args[0], "desktop.settings.yml"));
            var instance = Instances.Load(settings.Url, settings, null, null, true)[args[3]];

            instance.Login("Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(args[1] + ":" + args[2]))).Wait();

            var cube = args[4];
            var elements = args.Skip(6).ToArray();
            var mdx = instance.BuildMDX(cube, elements);
            Console.WriteLine("Read:  " + instance.ExecuteMDX(mdx).Result.Cells[0].Value);

            var dimensions = instance.CubeDimensions(cube);
            var cell = new Cell
            {
                Instance = instance.Name,
                Cube = cube,
                Value = args[5],
                Tuple = elements.Select((x, i) => (IMember)new Member { Dimension = dimensions[i], Hierarchy = dimensions[i], Element = x }).ToArray()
            };
            instance.UpdateCubeCell(cell).Wait();
            Console.WriteLine("Wrote: " + args[5]);
            Console.WriteLine("Read:  " + instance.ExecuteMDX(mdx).Result.Cells[0].Value);
            return 0;
        }

        // The cell formula the add-in normally hands in.
        private class Cell : IDB
        {
            public string Instance { get; set; }
            public string Cube { get; set; }
            public object Value { get; set; }
            public object Result { get; set; }
            public IMember[] Tuple { get; set; }
        }

        private class Member : IMember
        {
            public string Dimension { get; set; }
            public string Hierarchy { get; set; }
            public string Element { get; set; }
            public string HierarchyExpression => "[" + Dimension + "].[" + Hierarchy + "]";
            public int Index { get; set; }
            public string VirtualMemberExpression => null;
            public bool IsCustomRollup => false;
            public string ElementExpression => HierarchyExpression + ".[" + Element + "]";
            public void UpdateElementName(string elementName) { Element = elementName; }
            public bool IsSubset { get; set; }
            public string GetPriorElementName() { return Element; }
            public string SubsetName { get; set; }
        }
    }
}
