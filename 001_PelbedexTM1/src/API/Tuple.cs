/*
 * A tuple: its ordinal position and its member array.
 */
namespace Pelbedex.TM1.API
{
    public class Tuple
    {
        public int Ordinal;
        public Member[] Members;
    }
}
