/*
 * Registers a new payment provider from a command built on an abstract record, so concrete
 * commands derive from PaymentProviderCommand. The handler first rejects a provider name that
 * already exists, then requires a merchant from the merchant repository before building anything.
 * The provider is built by the domain factory, added to the repository and saved through the unit
 * of work in that order. Only a concurrency exception raised inside that step becomes a failure
 * result; any other exception leaves the handler.
 */
using Application.Abstractions;
using Application.Exceptions;
using Domain.Abstractions;
using Domain.Entities.MerchantSettings;
using Domain.Entities.PaymentProviderSettings;
using Domain.Primitives;
using MediatR;

namespace Application.UseCases.PaymentProviderSettings
{
    public abstract record PaymentProviderCommand(
        string ProviderName,
        string BaseUrlAddress,
        string BaseUrlMethod,
        string SentBankCode,
        string SentBankName,
        string SentBranchCode,
        string SentBranchName,
        Guid SentMerchantId,
        string PaymentProviderCode,
        string ChannelCode) : ITransactional, IRequestWrapper<string>;


    internal sealed class PaymentProviderCommandHandler
       : IHandlerWrapper<PaymentProviderCommand, string>
    {
        private readonly IPaymentProviderRepository _ipaymentProviderRepository;
        private readonly IMerchantRepository _iMerchantRepository;
        private readonly IUnitOfWork _iUnitOfWork;

        public PaymentProviderCommandHandler(IPaymentProviderRepository ipaymentProviderRepository, IUnitOfWork unitOfWork, IMerchantRepository iMerchantRepository)
        {
            _ipaymentProviderRepository = ipaymentProviderRepository;
            _iUnitOfWork = unitOfWork;
            _iMerchantRepository = iMerchantRepository;
        }

        public async Task<Result<string>> Handle(PaymentProviderCommand request, CancellationToken cancellationToken)
        {
            // The duplicate check runs before the merchant lookup, so a taken name fails with
            // "CreateProviderError.Exist" even when no merchant is set up.
            var existingProvider = await _ipaymentProviderRepository.GetProviderByNameAsync(request.ProviderName, cancellationToken);
            if (existingProvider is not null)
            {
                return Result.Failure<string>(new Error("CreateProviderError.Exist", $"This provider {request.ProviderName} already exist."));
            }
            // The merchant returned here supplies the id stored on the new provider in place of
            // the request's own merchant field.
            var merchant = await _iMerchantRepository.GetMerchantByCodeAsync(null, cancellationToken);
            if (merchant is null)
            {
                return Result.Failure<string>(new Error("GetMerchant.NotConfigure", $"Merchant code this request is yet to be configure."));
            }

            try
            {
                // Call factory method to create new payment provider
                var createNewProvider = PaymentProvider.CreatePaymentProvider(
            request.ProviderName,
            request.BaseUrlAddress,
            request.BaseUrlMethod,
            request.SentBankCode,
            request.SentBankName,
            request.SentBranchCode,
            request.SentBranchName,
            merchant.Id,
            request.PaymentProviderCode,
            request.ChannelCode);

                // AddAsync only stages the entity; nothing is persisted until SaveChangesAsync on
                // the shared unit of work runs.
                await _ipaymentProviderRepository.AddAsync(createNewProvider, cancellationToken);
                // SaveChangesAsync returns the number of rows written, and the message below
                // reports whether that count was above zero.
                var result = await _iUnitOfWork.SaveChangesAsync(cancellationToken);
                return result > 0 ? Result.Success("Transaction Successful") : Result.Success("Transaction Unsuccessful");
            }
            catch (ConcurrencyException ex)
            {
                // The interpolated exception gives its full ToString text, stack trace included,
                // inside the error message.
                return Result.Failure<string>(new Error("CreateProviderError.Exception", $"Unable to create payment provider successfully. {ex}"));
            }

        }
    }
}
