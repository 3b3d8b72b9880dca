/*
 * The owner that a button list is shown for; the console program is the one that implements it.
 */
namespace SOLNOTEC.BaseClass
{
    public interface ICPLLCOwner
    {
    }
}
