/*
 * Contract for one member in a tuple, with dimension, hierarchy and element names, an index, and
 * read-only expression strings. A subset mode holds a subset name, and methods update the element
 * name and read a prior one.
 */
namespace Pelbedex.TM1
{
    public interface IMember
    {
        string Dimension { get; set; }
        string Hierarchy { get; set; }
        string Element { get; set; }
        string HierarchyExpression { get; }
        int Index { get; set; }
        string VirtualMemberExpression { get; }
        bool IsCustomRollup { get; }
        string ElementExpression { get; }
        void UpdateElementName(string elementName);
        bool IsSubset { get; set; }
        string GetPriorElementName();
        string SubsetName { get; set; }
    }
}
