/*
 * Defines an immutable query holding only a transaction ID, typed to produce a
 * VerifyTransactionResponse.
 */
using Application.Abstractions;
using Domain.Entities.PaymentTransactionsLog;
using Domain.Primitives;
using MediatR;

namespace Application.UseCases.Payments.PrintPaymentTransactions;
public sealed record PrintPaymentTransactionQuery(
    string TransactionId
    ) : IRequestWrapper<VerifyTransactionResponse>;
