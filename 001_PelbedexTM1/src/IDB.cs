/*
 * Contract for a cube cell reference: instance, cube, member tuple, value and result.
 */
namespace Pelbedex.TM1
{
    public interface IDB
    {
        string Instance { get; }
        string Cube { get; }
        object Value { get; set; }
        object Result { get; set; }
        IMember[] Tuple { get; }
    }
}
