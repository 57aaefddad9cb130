/*
 * End is zero, so an unset OperatorEnum field reads as End.
 */
namespace Telvevan.Core.Data
{
    public enum OperatorEnum
    {
        End = 0,

        Or = 1
    }
}
