/*
 * Session subset with its names, defining expression and element list.
 */
namespace Pelbedex.TM1.API
{
    public class SessionSubset
    {
        public string Name { get; set; }

        public string UniqueName { get; set; }

        public string Expression { get; set; }

        public Element[] Elements { get; set; }
    }
}
