/*
 * Defines the immutable request for posting a payment, carrying revenue and agency codes, payer
 * identity and address, amounts and merchant code. It is typed to yield a PostTransactionResponse
 * and implements ITransactional.
 */
using Application.Abstractions;
using Domain.Entities.PaymentTransactionsLog;
using Domain.Primitives;
using MediatR;

namespace Application.UseCases.Payments.PostTransaction;

/// <summary>
/// As a positional record, each parameter becomes an init-only property and equal values compare
/// equal. AssessedAmount and IncompleteInfoStatus may be null, while AmountPaid always holds a
/// value.
/// </summary>
public sealed record PostTransactionCommand(
    string                   RevenueCode,
    string                   RevenueName,
    string                   AgencyCode,
    string                   AgencyName,
    string                   Email,
    decimal?                 AssessedAmount,
    decimal                  AmountPaid,
    string                   Surname,
    string                   OtherNames,
    string                   Address,
    string                   PhoneNo,
    bool                     AllowPartPayment,
    bool?                    IncompleteInfoStatus,
    string                   CountryName,
    string                   StateName,
    string                   City,
    string                   Area,
    string                   Lga,
    string                   AssessmentNumber,
    string                   PayerUtin,
    string                   PaymentPeriod,
    string                   FirstName,
    string                   PayerType,
    string                   MerchantCode
    ) : IRequestWrapper<PostTransactionResponse>, ITransactional;
