/*
 * Carries the data for verifying one payment transaction, to be answered with a
 * VerifyTransactionResponse.
 */
using Application.Abstractions;
using Domain.Entities.PaymentTransactionsLog;
using MediatR;

namespace Application.UseCases.Payments.VerifyPaymentTransactions;

/// <summary>
/// As a record, two queries with identical field values compare equal.
/// </summary>
public sealed record VerifyPaymentTransactionQuery(
    string TransactionId, 
    string EncodedRequest, 
    string ThirdPartyEmail
) : IRequestWrapper<VerifyTransactionResponse>;
