/*
 * Opens the store listing or review page for an app id, or requests a review with a test-mode
 * flag.
 */
namespace _velreRia.Services
{
    public interface IStoreReviewService
    {
        void OpenStoreListing(string appId);

        void OpenStoreReviewPage(string appId);

        void RequestReview(bool testMode);
    }
}
