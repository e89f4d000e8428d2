/*
 * Pairs an attribute's name with its type, both kept as strings.
 */
namespace Pelbedex.TM1.API
{
    public class ElementAttribute
    {
        public string Name { get; set; }

        public string Type { get; set; }
    }
}
