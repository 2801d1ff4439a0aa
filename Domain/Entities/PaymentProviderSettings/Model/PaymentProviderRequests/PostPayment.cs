/*
 * Describes a payment start request, with the amount as text and a list of extra name-value data.
 */
using System.Collections.Generic;

namespace Domain.Entities.PaymentProviderSettings.Model.PaymentProviderRequests;
public sealed record PostPayment(string Amount, string TransactionId, string Email, string Currency, string CallBackUrl, List<PostPaymentMetaData> MetaData);
