/*
 * Receives payment-provider webhook posts and validates the body with the injected
 * FluentValidation validator. It logs the transaction id and status, then sends the payload itself
 * through MediatR as the command. Validation errors come back as a 400 with a list of messages;
 * handler failures are logged with the error name and also return 400.
 */
using Asp.Versioning;
using FluentValidation;
using MediatR;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Application.UseCases.Payments.Webhook;

namespace PaymentsOnline.Api.Controllers;

[ApiController]
[ApiVersion("1")]
[Route("api/v{version:apiVersion}/webhook")]
public class WebhookController : ApiBaseController
{
    private readonly ILogger<WebhookController> _logger;
    private readonly IValidator<ElvelixPayWebhookCommand> _validator;

    public WebhookController(ILogger<WebhookController> logger, IValidator<ElvelixPayWebhookCommand> validator)
    {
        _logger = logger;
        _validator = validator;
    }
    
    /// <summary>
    /// ElvelixPay webhook endpoint.
    /// </summary>
    [HttpPost("xpresspay")]
    public async Task<IActionResult> ElvelixPayWebhookAsync(
        [FromBody] ElvelixPayWebhookCommand payload,
        CancellationToken cancellationToken)
    {
        if (payload is null)
            return BadRequest("Webhook payload cannot be null.");

        var validation = await _validator.ValidateAsync(payload, cancellationToken);
        // Validation runs explicitly here, so any validator error stops the request before it
        // reaches the handler.
        if (validation.Errors.Count > 0)
            return BadRequest(validation.Errors.Select(e => e.ErrorMessage).ToList());

        _logger.LogInformation(
            "ElvelixPay webhook received — TransactionId: {TransactionId}, Status: {Status}",
            payload.TransactionId, payload.Status);

        var response = await Sender.Send(payload, cancellationToken);

        if (response.IsFailure)
        {
            _logger.LogWarning(
                "ElvelixPay webhook processing failed — TransactionId: {TransactionId}, Error: {Error}",
                payload.TransactionId, response.Error.Name);
            return BadRequest(response.Error);
        }

        // On success only Value is returned, not the result wrapper.
        return Ok(response.Value);
    }
}
