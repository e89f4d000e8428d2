// ReSharper disable once CheckNamespace
namespace Pelbedex.TM1.UI
{
    /// <summary>
    /// Underlying values follow declaration order: Print is 0 and About is 6.
    /// </summary>
    public enum ServerCommands
    {
        Print,
        CopyLink,
        NewWindow,
        NewObject,
        JavaScript,
        ActiveUsers,
        About
    }
}
