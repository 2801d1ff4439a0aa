/*
 * Maps the payment HTTP endpoints onto MediatR commands and queries sent through the base
 * controller's Sender, then turns each result's IsFailure, Error and Value into a status code.
 * Posting copies the request body into a command together with the configured merchant code.
 * Verify and retry accept either a transactionId or, when that is empty, an encoded value read
 * from a fixed query key; verify with the encoded form returns a PDF receipt. Failures map to 404
 * on the lookup endpoints and to 400 on post and retry.
 */
using Asp.Versioning;
using MediatR;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using PaymentsOnline.Api.Controllers.PaymentRequest;
using Application.UseCases.Payments.GetTransaction;
using Application.UseCases.Payments.PostTransaction;
using Application.UseCases.Payments.PrintPaymentTransactions;
using Application.UseCases.Payments.RetryPaymentTransactions;
using Application.UseCases.Payments.VerifyPaymentTransactions;
using ILogger = Serilog.ILogger;

namespace PaymentsOnline.Api.Controllers;

[ApiController]
[ApiVersion("1")]
[Route("api/v{version:apiVersion}/payment")]
public class PaymentController : ApiBaseController
{
    private readonly ILogger<PaymentController> _logger;

    public PaymentController(ILogger<PaymentController> logger)
    {
        _logger = logger;
    }
    
    [HttpPost("postTransaction")]
    public async Task<IActionResult> ProcessPaymentTransactionAsync(PostTransactionRequest request, CancellationToken cancellationToken)
    {
        if (request is null) return BadRequest("Request can't be null.");
        if (!ModelState.IsValid) return BadRequest(ModelState);
        
        // The {@Request} token destructures the whole request, payer details included, into the
        // structured log at Debug level.
        _logger.LogDebug("Request in ProcessPaymentTransactionAsync: {@Request}", request);

        // The merchant code is taken from server configuration rather than the request body.
        // Arguments are positional, so their order must match PostTransactionCommand's
        // constructor.
        var command = new PostTransactionCommand(
            request.RevenueCode, request.RevenueName, request.AgencyCode, request.AgencyName,
            request.Email, request.AssessedAmount, request.AmountPaid,
            request.Surname, request.OtherNames, request.Address,
            request.PhoneNo, request.PartPayAllowStatus, request.IncompleteInfoStatus,
            request.CountryName, request.StateName, request.City, request.Area,
            request.Lga, request.AssessmentNo, request.PayerUtin, request.PaymentPeriod, 
            request.FirstName, request.PayerType, AppSetting.MerchantCode);
        
        var response = await Sender.Send(command, cancellationToken);
        if (response.IsFailure) return BadRequest(response.Error);
        
        // Ok wraps the whole result object, not just its Value, unlike the two transaction lookups
        // below.
        return Ok(response);
    }
    
    [HttpGet("verifyPaymentTransaction")]
    public async Task<IActionResult> VerifyPaymentTransactionAsync(string transactionId, string thirdPartyEmail, CancellationToken cancellationToken)
    {
        // Stays empty when a transactionId is supplied, and that empty value later selects the
        // JSON response instead of the PDF.
        string encodedRequest = "";
        
        if (string.IsNullOrEmpty(transactionId))
        {
            // Read only when transactionId is missing; the query string value is passed on as
            // given.
            encodedRequest = HttpContext.Request.Query["T0dTUY4zM"];
            if (encodedRequest == null || string.IsNullOrWhiteSpace(encodedRequest))
                return NotFound("Invalid Request. Missing necessary information.");
        }
        
        var query = new VerifyPaymentTransactionQuery(transactionId, encodedRequest, thirdPartyEmail);
        var response = await Sender.Send(query, cancellationToken);
        if (response.IsFailure) return NotFound(response.Error);

        // Example: a call with no transactionId and a non-blank value under the fixed key reaches
        // here and returns the receipt bytes inline as a PDF. A call with transactionId=123 skips
        // this block and returns JSON.
        if (!string.IsNullOrWhiteSpace(encodedRequest))
        {
            Response.Headers.Append("Content-Disposition", "inline; filename=PaymentOnlineReceipt.pdf");
            return File(response.Value.FileByteArray, "application/pdf");
        }
        
        return Ok(response);
    }
    
    [HttpGet("printPaymentTransaction")]
    public async Task<IActionResult> PrintPaymentTransactionAsync(string transactionId, CancellationToken cancellationToken)
    {
        // There is no precheck here, so an empty or missing transactionId is still sent in the
        // query.
        var query = new PrintPaymentTransactionQuery(transactionId);
        var response = await Sender.Send(query, cancellationToken);
        if (response.IsFailure) return NotFound(response.Error);
        
        return Ok(response);
    }
    
    [HttpGet("retryPaymentTransaction")]
    public async Task<IActionResult> RetryPaymentTransactionAsync(string transactionId, CancellationToken cancellationToken)
    {
        // Same fallback as verify: encodedRequest stays empty whenever transactionId is given.
        string encodedRequest = "";
        if (string.IsNullOrEmpty(transactionId))
        {
            encodedRequest = HttpContext.Request.Query["T0dTUY4zM"];
            if (encodedRequest == null || string.IsNullOrWhiteSpace(encodedRequest))
                return NotFound("Invalid Request. Missing neccessary information.");
        }
        
        var query = new RetryPaymentTransactionQuery(transactionId, encodedRequest);
        var response = await Sender.Send(query, cancellationToken);
        // Unlike verify, a failed retry returns 400 rather than 404.
        if (response.IsFailure) return BadRequest(response.Error);
        
        return Ok(response);
    }
    
    /// <summary>Get a single transaction by its TransactionReference.</summary>
    [HttpGet("transaction/{transactionReference}")]
    public async Task<IActionResult> GetTransactionByRefAsync(string transactionReference, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(transactionReference))
            return BadRequest("transactionReference is required.");

        var response = await Sender.Send(new GetTransactionByRefQuery(transactionReference), cancellationToken);
        if (response.IsFailure) return NotFound(response.Error);
        // Returns only Value, so the body is the transaction itself rather than the result
        // wrapper.
        return Ok(response.Value);
    }

    /// <summary>Get transactions by email address and/or transaction reference.</summary>
    [HttpGet("transactions")]
    public async Task<IActionResult> GetTransactionsByEmailOrRefAsync(
        string? email, string? transactionReference, CancellationToken cancellationToken)
    {
        // Either filter alone is enough. Both may be given together, and they are passed to the
        // query as is, with null for an absent one.
        if (string.IsNullOrWhiteSpace(email) && string.IsNullOrWhiteSpace(transactionReference))
            return BadRequest("At least one of 'email' or 'transactionReference' must be provided.");

        var response = await Sender.Send(new GetTransactionsByEmailOrRefQuery(email, transactionReference), cancellationToken);
        if (response.IsFailure) return NotFound(response.Error);
        return Ok(response.Value);
    }
}
