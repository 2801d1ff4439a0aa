using Domain.Primitives;

namespace Application.Abstractions.ExternalServiceCommunication
{
    public interface IPaymentRequestModel
    {
    }

    public interface IPaymentResponseModel
    {
    }

    /// <summary>
    /// A gateway that starts payments of its own request and response models.
    /// </summary>
    public interface IPaymentService<TRequest, TResponse>
    {
        Task<Result<TResponse>> PostTransactionToPaymentProviderAsync(TRequest request, CancellationToken cancellationToken = default);
    }

    public interface IPaymentFactory
    {
        IPaymentService<IPaymentRequestModel, IPaymentResponseModel> GetPaymentServiceProvider(string merchantCode);
    }
}
