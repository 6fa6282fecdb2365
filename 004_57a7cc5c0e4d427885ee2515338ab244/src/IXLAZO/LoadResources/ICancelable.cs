/*
 * Declares a single parameterless cancellation hook, CancelCheck, with no return value.
 */
namespace LoadResources
{
    public interface ICancelable
    {
        void CancelCheck();
    }
}
