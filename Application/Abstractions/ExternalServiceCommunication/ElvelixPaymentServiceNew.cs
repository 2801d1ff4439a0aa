/*
 * Pairs one gateway's request and response models with a payment service and a factory that picks
 * that service by merchant code. The service can be called through its own typed models or through
 * the base payment interfaces. Its typed call returns a successful result holding a new, empty
 * response model. The base-interface call casts the request to the gateway's model, runs the typed
 * call, and rebuilds the result under the base response type. The factory supports one merchant
 * code and throws for any other.
 */
using Domain.Primitives;
using Microsoft.Extensions.Logging;

namespace Application.Abstractions.ExternalServiceCommunication
{
    public class ElvelixPaymentRequestModel : IPaymentRequestModel
    {
        public string PaymentRef { get; set; }
    }

    public class ElvelixPaymentResponseModel : IPaymentResponseModel
    {
        public int Status { get; set; }
    }

    public class ElvelixPaymentServiceNew : IPaymentService<ElvelixPaymentRequestModel, ElvelixPaymentResponseModel>, IPaymentService<IPaymentRequestModel, IPaymentResponseModel>
    {
        public Task<Result<ElvelixPaymentResponseModel>> PostTransactionToPaymentProviderAsync(ElvelixPaymentRequestModel request, CancellationToken cancellationToken = default)
        {

            return Task.FromResult(Result.Success(new ElvelixPaymentResponseModel()));
        }

        // The factory hands this service out under the base models; the request is this gateway's own model.
        async Task<Result<IPaymentResponseModel>> IPaymentService<IPaymentRequestModel, IPaymentResponseModel>.PostTransactionToPaymentProviderAsync(IPaymentRequestModel request, CancellationToken cancellationToken)
        {
            // A request of any other model type makes this cast throw InvalidCastException instead
            // of returning a failed result.
            var result = await PostTransactionToPaymentProviderAsync((ElvelixPaymentRequestModel)request, cancellationToken);
            // The typed result is rebuilt as a base-typed result, carrying over either the value
            // or the error.
            return result.IsSuccess ? Result.Success<IPaymentResponseModel>(result.Value) : Result.Failure<IPaymentResponseModel>(result.Error);
        }
    }
    public class PaymentFactory : IPaymentFactory
    {
        public IPaymentService<IPaymentRequestModel, IPaymentResponseModel> GetPaymentServiceProvider(string merchantCode)
        {
            // The match is exact and case-sensitive, so "dalvevo" falls through to the throw
            // below.
            if(merchantCode == "DALVEVO")
            {
                // Each call creates a new service instance.
                return new ElvelixPaymentServiceNew();
            }
            throw new NotImplementedException();
        }
    }
}
