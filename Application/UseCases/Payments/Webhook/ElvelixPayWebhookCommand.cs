/*
 * Processes a payment gateway webhook. The command record carries the notification, and the
 * handler looks up the matching transaction log, leaves a log already marked successful untouched,
 * maps the status code to a three-way success flag, and writes the update. The idempotency check
 * runs before any write, so a later callback cannot overwrite a settled success. A missing log or
 * an update that changes no rows is reported as a Result failure rather than an exception. The
 * validator requires four of the string fields to be non-empty.
 */
using Application.Abstractions;
using Domain.Entities.PaymentTransactionsLog;
using Domain.Primitives;
using FluentValidation;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System.Threading;

namespace Application.UseCases.Payments.Webhook;

// ── Request ──────────────────────────────────────────────────────────────────────────────────────

public sealed record ElvelixPayWebhookCommand(
    long Id,
    string Amount,
    string PaymentType,
    string Currency,
    string Status,
    bool IsSuccessful,
    string GatewayResponse,
    string TransactionId,
    string TransactionReference,
    DateTime TransactionDate,
    string MetaData,
    int Merchant,
    string WebhookUrl
) : IRequestWrapper<ElvelixPayWebhookResponse>;

// ── Response ─────────────────────────────────────────────────────────────────────────────────────

public sealed record ElvelixPayWebhookResponse(
    string TransactionId,
    string StatusCode,
    string Message
);

// ── Handler ──────────────────────────────────────────────────────────────────────────────────────

internal class ElvelixPayWebhookCommandHandler(
    ITransactionLogRepository transactionLogRepository,
    Microsoft.Extensions.Logging.ILogger<ElvelixPayWebhookCommandHandler> logger)
    : IHandlerWrapper<ElvelixPayWebhookCommand, ElvelixPayWebhookResponse>
{
    /// <summary>
    /// Returns a failure coded "Webhook.TransactionNotFound" or "Webhook.UpdateFailed". Otherwise
    /// it returns a success, either for an already settled transaction or after a completed update.
    /// </summary>
    public async Task<Result<ElvelixPayWebhookResponse>> Handle(
        ElvelixPayWebhookCommand request,
        CancellationToken cancellationToken)
    {
        logger.LogInformation(
            "ElvelixPayWebhook received — TransactionId: {TransactionId}, Status: {Status}, IsSuccessful: {IsSuccessful}",
            request.TransactionId, request.Status, request.IsSuccessful);

        // The gateway's TransactionId is used as the log's transaction reference number, the same
        // value written back in the update below.
        var existingTransaction = await transactionLogRepository
            .GetTransactionLogByTransRefNoAsync(request.TransactionId, cancellationToken);

        if (existingTransaction is null)
        {
            logger.LogWarning(
                "Webhook: TransactionLog not found for TransactionId: {TransactionId}",
                request.TransactionId);

            return Result.Failure<ElvelixPayWebhookResponse>(
                new Error("Webhook.TransactionNotFound",
                    $"Transaction {request.TransactionId} was not found."));
        }

        // Idempotency — skip if already successful
        if (existingTransaction.TransactionSuccessful == true)
        {
            // Only a stored value of true stops processing here. Logs holding false or no value
            // fall through and can be updated by a later webhook.
            logger.LogInformation(
                "Webhook: Transaction {TransactionId} is already marked as successful. Skipping update.",
                request.TransactionId);

            // The response echoes the incoming Status, not the stored one.
            return Result.Success(new ElvelixPayWebhookResponse(
                request.TransactionId,
                request.Status,
                "Transaction already processed successfully."));
        }

        // For example, status "00" with IsSuccessful true gives true, while "02" gives false
        // whatever the flag says.
        var isSuccessful = ResolveTransactionSuccessful(request.Status, request.IsSuccessful);

        // The entire command is serialized into PaymentGateWayJsonResponse, so the stored record
        // keeps every field the webhook sent. TransactionReference is stored as the payment
        // reference.
        var updateDto = new UpdateTransactionLogDto
        {
            TransactionReferenceNumber = request.TransactionId,
            PaymentReferenceNumber     = request.TransactionReference,
            TransactionStatusCode      = request.Status,
            TransactionStatusMessage   = request.GatewayResponse,
            PaymentGateWayJsonResponse = JsonConvert.SerializeObject(request),
            TransactionSuccessful      = isSuccessful,
        };

        var rowsAffected = await transactionLogRepository
            .UpdatePaymentTransactionLogs(updateDto);

        // A zero row count is treated as a failed write even though the lookup above found the
        // log.
        if (rowsAffected == 0)
        {
            logger.LogError(
                "Webhook: UpdatePaymentTransactionLogs affected 0 rows for TransactionId: {TransactionId}",
                request.TransactionId);

            return Result.Failure<ElvelixPayWebhookResponse>(
                new Error("Webhook.UpdateFailed",
                    $"Failed to update transaction status for {request.TransactionId}."));
        }

        logger.LogInformation(
            "Webhook: TransactionLog updated — TransactionId: {TransactionId}, StatusCode: {Status}, Successful: {Successful}",
            request.TransactionId, request.Status, isSuccessful);

        // The message quotes the gateway's free-text response, not the resolved success flag.
        return Result.Success(new ElvelixPayWebhookResponse(
            request.TransactionId,
            request.Status,
            $"Transaction status updated to: {request.GatewayResponse}"));
    }

    /// <summary>
    /// Resolves whether the transaction is successful based on ElvelixPay status codes.
    /// </summary>
    private static bool? ResolveTransactionSuccessful(string status, bool isSuccessful)
    {
        // Arms are tried in order. "00" passes the flag through unchanged, and "02" is always
        // false. Any other code with IsSuccessful false then becomes false before the pending arm
        // is reached, so "05" with false gives false but "05" with true gives null. The last two
        // arms both give null, so any unlisted code with true also stays pending.
        return status switch
        {
            "00" => isSuccessful,   // Approved
            "02" => false,  // Payment Failed
            _ when !isSuccessful => false,
            "05" or "06" or "09" => null,  // Pending / Not Completed / Expired → keep pending
            _ => null
        };
    }
}

// ── Validator ────────────────────────────────────────────────────────────────────────────────────

public class ElvelixPayWebhookCommandValidator : AbstractValidator<ElvelixPayWebhookCommand>
{
    /// <summary>
    /// FluentValidation's NotEmpty rejects null, empty and whitespace-only strings.
    /// GatewayResponse, MetaData and WebhookUrl are not checked.
    /// </summary>
    public ElvelixPayWebhookCommandValidator()
    {
        RuleFor(x => x.TransactionId)
            .NotEmpty().WithMessage("TransactionId is required.");

        RuleFor(x => x.Status)
            .NotEmpty().WithMessage("Status is required.");

        RuleFor(x => x.Amount)
            .NotEmpty().WithMessage("Amount is required.");

        // TransactionReference becomes the stored payment reference number in the handler's
        // update.
        RuleFor(x => x.TransactionReference)
            .NotEmpty().WithMessage("TransactionReference is required.");
    }
}
