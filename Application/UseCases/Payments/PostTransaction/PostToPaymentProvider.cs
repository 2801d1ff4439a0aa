/*
 * Declares an empty internal class in the post-transaction use-case namespace.
 */
namespace Application.UseCases.Payments.PostTransaction
{
    internal class PostToPaymentProvider
    {
    }
}
