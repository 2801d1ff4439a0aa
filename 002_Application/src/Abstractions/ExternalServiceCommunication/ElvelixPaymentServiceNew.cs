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

    public class ElvelixPaymentServiceNew : IPaymentService<ElvelixPaymentRequestModel, ElvelixPaymentResponseModel>
    {
        public Task<Result<ElvelixPaymentResponseModel>> PostTransactionToPaymentProviderAsync(ElvelixPaymentRequestModel request, CancellationToken cancellationToken = default)
        {

            return Task.FromResult(Result.Success(new ElvelixPaymentResponseModel()));
        }
    }
    public class PaymentFactory : IPaymentFactory
    {
        public IPaymentService<IPaymentRequestModel, IPaymentResponseModel> GetPaymentServiceProvider(string merchantCode)
        {
            if(merchantCode == "DALVEVO")
            {
                return (IPaymentService<IPaymentRequestModel, IPaymentResponseModel>)new ElvelixPaymentServiceNew();
            }
            throw new NotImplementedException();
        }
    }
}
