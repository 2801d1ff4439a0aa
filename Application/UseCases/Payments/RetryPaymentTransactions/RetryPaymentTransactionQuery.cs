/*
 * Query that retries a payment transaction by id with an encoded request and is answered by a
 * PostTransactionResponse.
 */
using Application.Abstractions;
using Application.UseCases.Payments.PostTransaction;
using MediatR;

namespace Application.UseCases.Payments.RetryPaymentTransactions;

public sealed record RetryPaymentTransactionQuery(string TransactionId,string EncodedRequest) : IRequestWrapper<PostTransactionResponse>;
