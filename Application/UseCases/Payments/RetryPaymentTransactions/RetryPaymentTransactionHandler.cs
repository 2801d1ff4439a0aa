/*
 * Retries a payment by making a new transaction log from an existing one and sending it to a
 * payment provider. The merchant comes from the tenant context. The original log is found by a
 * plain or decoded id, and a fresh reference number is obtained. The original's payer and revenue
 * details are copied into a new log tied to a provider, and the log is saved. The payment is then
 * routed either by balancing across providers or through the revenue item's provider, depending on
 * the merchant's flags. The new log must be saved before routing, because the balancing path
 * reloads it and writes the chosen gateway back. Expected failures come back as Result failures
 * with a code and message, not as exceptions.
 */
using Application.Abstractions;
using Application.Abstractions.ExternalServiceCommunication;
using Application.Exceptions;
using Application.Helpers;
using Application.UseCases.Payments.PostTransaction;
using AutoMapper;
using Domain.Abstractions;
using Domain.Entities.MerchantSettings;
using Domain.Entities.PaymentProviderSettings;
using Domain.Entities.PaymentTransactionsLog;
using Domain.Enums;
using Domain.Primitives;
using MediatR;
using Microsoft.Extensions.Logging;

namespace Application.UseCases.Payments.RetryPaymentTransactions;

/// <summary>
/// Handles a RetryPaymentTransactionQuery and answers with a PostTransactionResponse wrapped in a
/// Result.
/// </summary>
internal class RetryPaymentTransactionHandler : IHandlerWrapper<RetryPaymentTransactionQuery, PostTransactionResponse>
{
    private readonly IMerchantRepository _merchantRepository;
    private readonly IPaymentProviderRepository _iPaymentProviderRepository;
    private readonly Domain.Entities.PaymentTransactionsLog.ITransactionLogRepository _iTransactionLogRepository;
    private readonly IMapper _mapper;
    private readonly IUnitOfWork _unitOfWork;
    private readonly IMerchantTenantProvider _iMerchantTenantProvider;
    private readonly IPaymentProviderRouteService _iPaymentProviderRouteService;
    private readonly ILogger<RetryPaymentTransactionHandler> _logger;
    /// <summary>
    /// Stores each dependency as given, with no null checks.
    /// </summary>
    public RetryPaymentTransactionHandler(IMerchantRepository merchantRepository, IPaymentProviderRepository iPaymentProviderRepository, 
        ITransactionLogRepository iTransactionLogRepository, IMapper mapper, 
        IUnitOfWork unitOfWork, IMerchantTenantProvider iMerchantTenantProvider, 
        IPaymentProviderRouteService iPaymentProviderRouteService, 
        ILogger<RetryPaymentTransactionHandler> logger)
    {
        _merchantRepository = merchantRepository;
        _iPaymentProviderRepository = iPaymentProviderRepository;
        _iTransactionLogRepository = iTransactionLogRepository;
        _mapper = mapper;
        _unitOfWork = unitOfWork;
        _iMerchantTenantProvider = iMerchantTenantProvider;
        _iPaymentProviderRouteService = iPaymentProviderRouteService;
        _logger = logger;
    }
    /// <summary>
    /// Validates the request step by step and returns early at the first failure. Only after the
    /// new log is saved does it reach the provider routing.
    /// </summary>
    public async Task<Result<PostTransactionResponse?>> Handle(RetryPaymentTransactionQuery request, CancellationToken cancellationToken)
    {
        //Log request body
        _logger.LogInformation("Request: {@Request}", request);

        // The tenant provider resolves the merchant, and is handed the repository to look it up
        // in.
        Merchant? merchant = _iMerchantTenantProvider.GetMerchant(_merchantRepository);
        _logger.LogInformation("MerchantCode: {MerchantCode}, {MerchantName}", merchant?.Code, merchant?.Name);

        // The merchant comes from the tenant context, not from the request, so the message names
        // the code the tenant provider looked for.
        if (merchant is null)
        {
            return Result.Failure<PostTransactionResponse?>(
                new("RetryTransactionError.InvalidMerchant", $"This merchant with the specified code {_iMerchantTenantProvider.GetMerchantCode()} was not found"));
        }

        //First we need to check if the transactionId in the encoded request object 
        string? transactionId = "";
        // The id source is resolved only when exactly one of TransactionId and EncodedRequest is
        // set. If both or neither are set, transactionId stays empty and the lookup below runs
        // with an empty id.
        if (string.IsNullOrWhiteSpace(request.TransactionId)
            && !string.IsNullOrWhiteSpace(request.EncodedRequest))
        {
            // If the decoder gives back null, the id falls back to an empty string rather than
            // null.
            transactionId = EncoderAndDecoderKey.EncoderAndDecoder(request.EncodedRequest, "Decode") ?? "";
        }

        if (!string.IsNullOrWhiteSpace(request.TransactionId)
            && string.IsNullOrWhiteSpace(request.EncodedRequest))
        {
            transactionId = request.TransactionId;
        }

        // Besides the reference number, merchant code, gateway, provider id, creation time and
        // signature, the new log's fields are copied from this log.
        TransactionLog? originalLog = await _iTransactionLogRepository.GetByIdAsync(transactionId, cancellationToken);
        if (originalLog is null)
        {
            return Result.Failure<PostTransactionResponse?>(
                new("RetryransactionError.TransactionExist", $"This transaction id {request.TransactionId} does not exist"));
        }

        //Get unique transaction reference number
        (string? TransactionRefenceNumber, int Id, int PaymentProviderFailureWindow) transaction = await _iTransactionLogRepository.GeUniqueTransactionRefNumberAsync(cancellationToken);
        // The tuple also carries an Id and a failure window. Only the reference number is used
        // here; the failure window passed to routing later comes from the merchant.
        var transactionRfNo = transaction.TransactionRefenceNumber;
        // A null reference number means generation failed, so the retry stops before anything is
        // written.
        if (transactionRfNo is null)
        {
            return Result.Failure<PostTransactionResponse?>(
                new("RetryTransactionError.TransactionRefNumberGenerartorFail", "Internal server error, unable able to generate unique transaction reference number."));
        }
        //TransactionLogId is a unique generated number by this service. Not to be confused with original transction log id sent in request body
        TransactionLog? existingLog = await _iTransactionLogRepository.GetTransactionLogByTransRefNoAsync(transactionRfNo, cancellationToken);

        // A log already holding the new reference number means a collision, so the retry fails
        // instead of inserting a second row with that number.
        if (existingLog is not null)
        {
            return Result.Failure<PostTransactionResponse?>(
                new("RetryTransactionError.TransactionExist", $"This transaction id {transactionRfNo} already exist"));
        }
        //Get the payment provider Id from revenue mapping table or from unique payment provider configuration for this merchant
        var revenueMapping = await _iPaymentProviderRepository.GetPaymentProvidersByRevenueCodeAsync(originalLog.RevenueCode, cancellationToken);
        // These stay empty when a revenue mapping exists, because the DTO then takes the provider
        // name and id from the mapping instead.
        string paymentProviderName = string.Empty;
        var providerId = Guid.Empty;

        //check the payment provider in revenue mapping table,
        //if the revenuemapping does not contain revenue code, get the unique payment provider configuration for this merchant.
        //else use the payment provider in revenue code mapping table,

        List<PaymentProvider>? paymentProviders = new();
        // With no revenue mapping, the first configured provider is the fallback; with none
        // configured the retry fails here.
        if (revenueMapping is null)
        {
            paymentProviders = await _iPaymentProviderRepository.GetPaymentProvidersAsync(cancellationToken);
            if (paymentProviders is null || paymentProviders.Count == 0)
            {
                return Result.Failure<PostTransactionResponse?>(
                    new("RetryTransactionError.PaymentProviderNotFound", "Payment provider(s) are yet to be configure for this merchant kindly contact the admin."));
            }

            // The count check above ensures First() has an element. The repository's ordering
            // decides which provider becomes the fallback.
            paymentProviderName = paymentProviders.First().Name;
            providerId = paymentProviders.First().Id.Value;
        }

        // Empty optional strings from the original log are stored as null. PaymentGateWay takes
        // the mapping's provider name unless that is empty, and otherwise the fallback name. For
        // example, with no mapping and a first provider named "A", the gateway is "A" and
        // PaymentProviderId is that provider's id. DateCreated uses local time.
        var dto = new CreateTransactionLogDto
        {
            TransactionLogId = Guid.NewGuid(),
            TransactionReferenceNumber = transactionRfNo,
            MerchantCode = merchant.Code,
            Surname = originalLog.Surname,
            OtherNames = !string.IsNullOrEmpty(originalLog.OtherNames) ? originalLog.OtherNames : null,
            Address = originalLog.Address,
            Email = originalLog.Email,
            PhoneNumber = originalLog.PhoneNumber,
            RevenueName = originalLog.RevenueName,
            RevenueCode = originalLog.RevenueCode,
            AgencyName = originalLog.AgencyName,
            AgencyCode = originalLog.AgencyCode,
            AssessedAmount = string.IsNullOrWhiteSpace(originalLog.AssessedAmount.ToString()) ? decimal.Zero : Convert.ToDecimal(originalLog.AssessedAmount),
            AmountPaid = string.IsNullOrWhiteSpace(originalLog.AmountPaid.ToString()) ? decimal.Zero : Convert.ToDecimal(originalLog.AmountPaid),
            PaymentGateWay = string.IsNullOrEmpty(revenueMapping?.PaymentProvider.Name) ? paymentProviderName : revenueMapping.PaymentProvider.Name,
            AllowPartPayment = originalLog.AllowPartPayment,
            CountryName = originalLog.CountryName,
            StateName = originalLog.StateName,
            City = originalLog.City,
            Area = string.IsNullOrEmpty(originalLog.Area) ? null : originalLog.Area,
            LGA = string.IsNullOrEmpty(originalLog.LGA) ? null : originalLog.LGA,
            AssessmentNumber = string.IsNullOrEmpty(originalLog.AssessmentNumber) ? null : originalLog.AssessmentNumber,
            PayerUtin = string.IsNullOrEmpty(originalLog.PayerUtin) ? null : originalLog.PayerUtin,
            PaymentPeriod = string.IsNullOrEmpty(originalLog.PaymentPeriod) ? null : originalLog.PaymentPeriod,
            PayerType = originalLog.PayerType,
            DateCreated = DateTime.Now,
            PaymentProviderId = revenueMapping is null ? providerId : revenueMapping.PaymentProvider.Id.Value,
            SignaturePath = merchant.AuthorizedSignature
        };
        // Only ConcurrencyException is caught, so any other exception from creating, saving or
        // routing reaches the caller.
        try
        {
            // The domain factory builds the entity from the DTO. From here on the DTO, not the
            // entity, is what gets passed to the routing service.
            TransactionLog newLog = Domain.Entities.PaymentTransactionsLog.TransactionLog.CreatePaymentTransactionLog(dto);

            await _iTransactionLogRepository.AddAsync(newLog, cancellationToken);
            // The row count decides whether routing happens. Zero rows falls through to the
            // generic database failure at the end.
            var savedRows = await _unitOfWork.SaveChangesAsync(cancellationToken);

            if (savedRows > 0)
            {
                // The saved log is reloaded by its reference number, so the balancing path can
                // update the stored entity with the gateway it finally used.
                TransactionLog? savedLog = await _iTransactionLogRepository.GetByIdAsync(newLog.TransactionReferenceNumber, cancellationToken);
                // Every branch inside this block returns. The revenue-item check below is
                // therefore reached only when this flag is false.
                if (merchant.PaymentProviderBase)
                {
                    //Get next balance payment provider
                    var nxtGatewayResult = await _iPaymentProviderRouteService
                        .GetNextGatewayAsync(null, cancellationToken);

                    // The route service names the next gateway to try. A null answer means it
                    // found none, which is reported as unconfigured providers.
                    if (nxtGatewayResult is not null)
                    {
                        var availableProviders = await _iPaymentProviderRepository.GetPaymentProvidersAsync(cancellationToken);
                        // If the repository returns no list, providerCount stays zero and is
                        // passed on as zero.
                        int providerCount = 0;
                        if (availableProviders?.Count > 0 || availableProviders is not null)
                        {
                            providerCount = availableProviders.Count;
                        }

                        // Round-robin processing gets the DTO, the suggested gateway, the provider
                        // count and the merchant's failure window, and returns the payment
                        // outcome.
                        var paymentProcessResult = await _iPaymentProviderRouteService
                            .ProcessPaymentWithRoundRobinAsync(dto, nxtGatewayResult, providerCount,
                            merchant.PaymentProviderFailureWindow, cancellationToken);

                        // Only a successful payment updates the stored log's gateway. On failure
                        // the log keeps the gateway it was created with.
                        if (paymentProcessResult is not null && paymentProcessResult.IsSuccess)
                        {
                            var transactionUpdateDto = new UpdateTransactionLogDto
                            {
                                TransactionReferenceNumber = dto.TransactionReferenceNumber,
                                PaymentGateWay = nxtGatewayResult,
                            };

                            //Update balance payment provider
                            var transactionLog = Domain.Entities.PaymentTransactionsLog.TransactionLog.UpdatePaymentTransactionLogs(savedLog, transactionUpdateDto);
                            _iTransactionLogRepository.Update(transactionLog);
                            // This second save's row count isn't checked; the success result is
                            // returned either way.
                            await _unitOfWork.SaveChangesAsync(cancellationToken);

                            return Result.Success(paymentProcessResult.Value);
                        }
                        else
                        {
                            // The message is the error name from the processing result, and is
                            // null when no result came back.
                            return Result.Failure<PostTransactionResponse?>(
                                new("PaymentGateWay.Unsuccessful", paymentProcessResult?.Error.Name));
                        }
                    }
                    else if (nxtGatewayResult is null)
                    {
                        return Result.Failure<PostTransactionResponse?>(
                            new("PaymentProviderError.NotFound", $"Payment provider(s) are yet to be configure for this merchant {merchant.Name} kindly contact the admin."));
                    }
                }

                if (merchant.RevenueItemPaymentProviderBase)
                {
                    if (dto.PaymentGateWay is null)
                    {
                        return Result.Failure<PostTransactionResponse?>(
                            new("MerchantProviderError.NotFound", $"We are sorry, something went wrong at our end. " +
                            $"Unable to assign valid Payment provider to process this transaction {dto.TransactionReferenceNumber}" +
                            $" this merchant:- {merchant.Name}. kindly contact the admin."));
                    }

                    if (dto.PaymentGateWay is not null)
                    {
                        // Here the gateway is fixed by the DTO, from the revenue mapping or the
                        // fallback provider, so no balancing takes place.
                        var paymentProcessResult = await _iPaymentProviderRouteService
                            .ProcessPaymentWithPaymentProviderAsync(dto, dto.PaymentGateWay, cancellationToken);

                        if (paymentProcessResult is not null && paymentProcessResult.IsSuccess)
                        {
                            // Unlike the balancing path, this path doesn't write the gateway back
                            // to the saved log after success.
                            return paymentProcessResult.Value;
                        }
                        else
                        {
                            return Result.Failure<PostTransactionResponse?>(
                            new("PaymentGateWay.Unsuccessful", paymentProcessResult?.Error.Name));
                        }
                    }
                }

                //Payment provider not assigned to this merchant
                savedLog = null;
            }

            // Reached when the first save wrote no rows, or when the merchant has neither routing
            // flag set.
            return Result.Failure<PostTransactionResponse?>(
                new("RetryTransactionError.DataBaseIssue", "Unable to create transaction successfully"));
        }
        catch (ConcurrencyException ex)
        {
            // The message includes the full ToString of the exception, so the caller sees the
            // exception details.
            return Result.Failure<PostTransactionResponse?>(
                new("RetryTransactionError.ExceptionError", $"Unable to create transaction successfully. {ex}"));
        }
    }
}
