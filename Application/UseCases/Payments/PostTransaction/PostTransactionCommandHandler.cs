/*
 * Posts a payment for the current tenant's merchant. It resolves the merchant, gets a unique
 * transaction reference, and chooses a payment provider from the revenue-code mapping, or else the
 * first configured provider. It then fills a transaction log DTO, saves the log through the unit
 * of work, and hands the DTO to the route service. Routing is either round-robin across gateways
 * (merchant.PaymentProviderBase) or direct to the revenue item's provider
 * (merchant.RevenueItemPaymentProviderBase). Failures come back as Result.Failure with a coded
 * Error; only ConcurrencyException is caught, and other exceptions propagate.
 */
using Application.Abstractions;
using Application.Abstractions.ExternalServiceCommunication;
using Application.Exceptions;
using Application.Helpers;
using AutoMapper;
using Domain.Abstractions;
using Domain.Entities.MerchantSettings;
using Domain.Entities.PaymentProviderRevenueMappings;
using Domain.Entities.PaymentProviderSettings;
using Domain.Entities.PaymentTransactionsLog;
using Domain.Primitives;
using MediatR;
using Microsoft.Extensions.Logging;

namespace Application.UseCases.Payments.PostTransaction;

/// <summary>
/// The dependencies come in through a primary constructor and are copied into the readonly fields
/// below.
/// </summary>
internal class PostTransactionCommandHandler(IMerchantRepository merchantRepository,
    IPaymentProviderRepository iPaymentProviderRepository,
    ITransactionLogRepository iTransactionLogRepository,
    IMapper mapper, 
    IUnitOfWork unitOfWork,
    IMerchantTenantProvider iMerchantTenantProvider,
    IPaymentProviderRouteService iPaymentProviderRouteService,
    ILogger<PostTransactionCommandHandler> logger)  : IHandlerWrapper<PostTransactionCommand, PostTransactionResponse>
{
    private readonly IMerchantRepository _merchantRepository = merchantRepository;
    private readonly IPaymentProviderRepository _iPaymentProviderRepository = iPaymentProviderRepository;
    private readonly ITransactionLogRepository _iTransactionLogRepository = iTransactionLogRepository;
    private readonly IMapper _mapper = mapper;
    private readonly IUnitOfWork _unitOfWork = unitOfWork;
    private readonly IMerchantTenantProvider _iMerchantTenantProvider = iMerchantTenantProvider;
    private readonly IPaymentProviderRouteService _iPaymentProviderRouteService = iPaymentProviderRouteService;
    private readonly ILogger<PostTransactionCommandHandler> _logger = logger;

    public async Task<Result<PostTransactionResponse>> Handle(PostTransactionCommand request,
        CancellationToken cancellationToken)
    {
        // Logs the full request object before any checks, so rejected requests are logged too.
        _logger.LogInformation("Request: {@Request}", request);
        // The tenant provider resolves the merchant through the repository, and null means no
        // merchant matched. The log line after this uses ?. because it runs before the null check.
        var merchant = _iMerchantTenantProvider.GetMerchant(_merchantRepository);
        _logger.LogInformation("MerchantCode: {MerchantCode}, {MerchantName}", merchant?.Code, merchant?.Name);
        if (merchant is null)
        {
            var merchantError = new Error("PostTransactionError.InvalidMerchant",
                    $"This merchant with the specified code {_iMerchantTenantProvider.GetMerchantCode()} was not found");
            return Result.Failure<PostTransactionResponse>(merchantError);
        }

        // Returns a tuple whose Item1 holds the reference number; a null Item1 means generation
        // failed and the handler stops.
        var transRefNoGenerated  = await _iTransactionLogRepository.GeUniqueTransactionRefNumberAsync(cancellationToken);
        var transRefNoError = new Error("PostTransactionError.TransactionRefNumberGenerartorFail", "Internal server error, unable able to generate unique transaction reference number.");
        if (transRefNoGenerated.Item1 is null)
        {
            return Result.Failure<PostTransactionResponse>(transRefNoError);
        }
  
        var transactionRefNo = transRefNoGenerated.Item1;

        // Rechecks the generated reference against existing logs and rejects it if one is already
        // stored.
        var existTransaction = await _iTransactionLogRepository.GetTransactionLogByTransRefNoAsync(transactionRefNo, cancellationToken);

        if (existTransaction is not null) 
        {
            var transactionError = new Error("PostTransactionError.TransactionExist", $"This transaction id {transactionRefNo} already exist");
            return Result.Failure<PostTransactionResponse>(transactionError);
        }

        // Looks for a provider mapped to this revenue code; null triggers the fallback below.
        var revenuePaymentProviderConfig = await _iPaymentProviderRepository.GetPaymentProvidersByRevenueCodeAsync(request.RevenueCode, cancellationToken);
            
        // These defaults are only replaced in the fallback branch. When a mapping exists, the DTO
        // takes its name and id from the mapping instead.
        string paymentGateway = string.Empty;
        Guid paymentProviderId = Guid.Empty;

        if (revenuePaymentProviderConfig is null)
        {
            var paymentProviders = await _iPaymentProviderRepository.GetPaymentProvidersAsync(cancellationToken);

            if (paymentProviders is null || paymentProviders.Count == 0)
            {
                var paymentProviderError = new Error("PostTransactionError.PaymentProviderNotFound", "Payment provider(s) are yet to be configure for this merchant kindly contact the admin.");
                return Result.Failure<PostTransactionResponse>(paymentProviderError);
            }

            // The fallback uses the first provider in the list, so list order decides the default
            // gateway.
            paymentGateway = paymentProviders.First().Name;
            // The fallback pair comes from the same first entry, so gateway name and provider id
            // stay consistent.
            paymentProviderId = paymentProviders.First().Id.Value;
        }

        // Blank optional text fields become null rather than empty strings, and a blank
        // AssessedAmount becomes 0. For example, with no mapping and providers [A, B],
        // PaymentGateWay is A's name and PaymentProviderId is A's id. With a mapping whose
        // provider name is empty, PaymentGateWay stays string.Empty while PaymentProviderId still
        // comes from the mapping.
        var paymentTransactionsLogDTO = new CreateTransactionLogDto
        {
            TransactionLogId = Guid.NewGuid(),
            TransactionReferenceNumber = transactionRefNo,
            MerchantCode = merchant.Code,
            Surname = request.Surname,
            OtherNames = !string.IsNullOrEmpty(request.OtherNames) 
                ? request.OtherNames : null,
            Address = request.Address,
            Email = request.Email,
            PhoneNumber = request.PhoneNo,
            RevenueName = request.RevenueName,
            RevenueCode = request.RevenueCode,
            AgencyName = request.AgencyName,
            AgencyCode = request.AgencyCode,
            AssessedAmount = string.IsNullOrWhiteSpace(request.AssessedAmount?.ToString())
                ? 0 : Convert.ToDecimal(request.AssessedAmount),
            AmountPaid =   string.IsNullOrWhiteSpace(request.AmountPaid.ToString())
                ? 0 : request.AmountPaid,
            PaymentGateWay = string.IsNullOrEmpty(revenuePaymentProviderConfig?.PaymentProvider.Name)
                ? paymentGateway : revenuePaymentProviderConfig.PaymentProvider.Name,
            AllowPartPayment = request.AllowPartPayment,
            CountryName = request.CountryName,
            StateName = request.StateName,
            City = request.City,
            Area = string.IsNullOrEmpty(request.Area) ? null : request.Area,
            LGA = string.IsNullOrEmpty(request.Lga) ? null : request.Lga,
            AssessmentNumber = string.IsNullOrEmpty(request.AssessmentNumber)
                ? null : request.AssessmentNumber,
            PayerUtin= string.IsNullOrEmpty(request.PayerUtin) ? null : request.PayerUtin,
            PaymentPeriod = string.IsNullOrEmpty(request.PaymentPeriod) 
                ? null : request.PaymentPeriod,
            PayerType = request.PayerType,
            DateCreated = DateTime.Now,
            PaymentProviderId = revenuePaymentProviderConfig is null ? paymentProviderId : revenuePaymentProviderConfig.PaymentProvider.Id.Value,
            SignaturePath = merchant.AuthorizedSignature
        };

        // Only ConcurrencyException is turned into a failure result; any other exception escapes
        // the handler.
        try
        {
            // Create payment transaction log
            var paymentTransactionLog = TransactionLog.CreatePaymentTransactionLog(paymentTransactionsLogDTO);

            // The entity is only staged here. It is not persisted until SaveChangesAsync runs.
            await _iTransactionLogRepository.AddAsync(paymentTransactionLog, cancellationToken);

            // Routing only happens when the save reports at least one affected row. A zero count
            // skips to the final DataBaseIssue failure.
            if (await _unitOfWork.SaveChangesAsync(cancellationToken) > 0)
            {
                var transLog = await _iTransactionLogRepository.GetByIdAsync(
                    paymentTransactionLog.TransactionReferenceNumber, cancellationToken);

                // Every path in this branch returns, so the revenue-item routing below is only
                // reached when PaymentProviderBase is false.
                if (merchant.PaymentProviderBase)
                {
                    // Passing null asks the route service for the next gateway in its rotation,
                    // without naming a preferred one.
                    var paymentGatewayName = await _iPaymentProviderRouteService.GetNextGatewayAsync(null, cancellationToken);
                   
                    if (paymentGatewayName is not null)
                    {
                        var getGateways = await _iPaymentProviderRepository.GetPaymentProvidersAsync(cancellationToken);

                        // The attempt limit equals the number of configured providers. For
                        // example, three providers allow up to three attempts.
                        int MaxAttempt = 0;
                        if (getGateways?.Count > 0 || getGateways != null)
                        {
                            MaxAttempt = getGateways.Count;
                        }

                        // The merchant's failure window is passed along with the DTO, the starting
                        // gateway and the attempt limit.
                        var outcome = await _iPaymentProviderRouteService.ProcessPaymentWithRoundRobinAsync(paymentTransactionsLogDTO, paymentGatewayName, MaxAttempt, merchant.PaymentProviderFailureWindow,  cancellationToken);

                        // A null outcome or a false IsSuccess both produce
                        // PaymentGateWay.Unsuccessful, with the message taken from the outcome's
                        // error name when present.
                        if (outcome is not null && outcome.IsSuccess is true)
                        {
                            return Result.Success(outcome.Value);
                        }
                        else
                        {
                            return Result.Failure<PostTransactionResponse>(
                                new Error("PaymentGateWay.Unsuccessful", outcome?.Error.Name)
                                );
                        }

                    }
                   else  if (paymentGatewayName is null)  
                   {
                      // Reached when the route service has no gateway to offer.
                      return Result.Failure<PostTransactionResponse>(
                         new Error("PaymentProviderError.NotFound", $"Payment provider(s) are yet to be configure for this merchant {merchant.Name} kindly contact the admin."));
                   }
                }
     
                if (merchant.RevenueItemPaymentProviderBase)
                {

                    // A null PaymentGateWay fails here. An empty string is not null, so it still
                    // goes on to the provider call below.
                    if (paymentTransactionsLogDTO.PaymentGateWay is null)
                        return Result.Failure<PostTransactionResponse>(
                            new Error("MerchantProviderError.NotFound", 
                            $"We are sorry, something went wrong at our end. Unable to assign valid Payment provider to process this transaction {paymentTransactionsLogDTO.TransactionReferenceNumber} this merchant:- {merchant.Name}. kindly contact the admin.")); ;

                    if (paymentTransactionsLogDTO.PaymentGateWay is not null)
                    {
                        // The DTO's chosen gateway name decides which provider processes the
                        // payment.
                        var outcome = await _iPaymentProviderRouteService.ProcessPaymentWithPaymentProviderAsync(paymentTransactionsLogDTO, paymentTransactionsLogDTO.PaymentGateWay, cancellationToken);

                        if (outcome is not null && outcome.IsSuccess is true)
                        {
                            // Returns the response value directly, which relies on
                            // Result<PostTransactionResponse> converting implicitly from
                            // PostTransactionResponse.
                            return outcome.Value;
                        }
                        else
                        {
                            return Result.Failure<PostTransactionResponse>(
                                new Error("PaymentGateWay.Unsuccessful", outcome?.Error.Name)
                                );
                        }
                    }
                }

                // Reached when neither routing flag is set: the log has been saved, but no payment
                // was processed.
                return Result.Failure<PostTransactionResponse>(new Error("PostTransactionError.DataBaseIssue", "Unable to create transaction successfully"));
            }
        }
        catch (ConcurrencyException exceptionError)
        {
            // The exception's full text, including its stack trace, goes into the error message
            // returned to the caller.
            return Result.Failure<PostTransactionResponse>(new Error("PostTransactionError.ExceptionError", $"Unable to create transaction successfully. {exceptionError.ToString()}"));
        }

        // Reached only when SaveChangesAsync returned zero rows.
        return Result.Failure<PostTransactionResponse>(new Error("PostTransactionError.DataBaseIssue", "Unable to create transaction successfully"));
    }
}
