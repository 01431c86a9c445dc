/*
 * Holds shared constant types, here a five-member parity enumeration.
 */
namespace DALMELIN
{
    public class Const
    {
        public enum eParity
        {
            NONE,
            ODD,
            EVEN,
            MASK,
            SPACE
        }

    }
}
