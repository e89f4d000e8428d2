/*
 * One cell of a query result, with the properties the $select lists ask for.
 */
namespace Pelbedex.TM1.API
{
    public class Cell
    {
        public int Ordinal { get; set; }

        public object Value { get; set; }

        public int Updateable { get; set; }

        public bool Annotated { get; set; }

        public bool HasPicklist { get; set; }

        public string[] PicklistValues { get; set; }

        public DrillthroughScript[] DrillthroughScripts { get; set; }
    }
}
