/*
 * Minimal holder for a reply that carries only a Name.
 */
namespace Pelbedex.TM1.API
{
    public class NameResult
    {
        public string Name { get; set; }
    }
}
