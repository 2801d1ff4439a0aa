/*
 * Validates a post-transaction command before it is handled: surname, revenue code, revenue name
 * and email must be non-empty, and the amount paid must be present and positive.
 */
using FluentValidation;

namespace Application.UseCases.Payments.PostTransaction;

internal sealed class PostTransactionCommandValidator : AbstractValidator<PostTransactionCommand>
{
    public PostTransactionCommandValidator()
    {        
        RuleFor(c => c.Surname).NotEmpty()
            .WithMessage("Surname must be supplied.");

        RuleFor(c => c.RevenueCode).NotEmpty()
            .WithMessage("Revenue code must be supplied.");

        // WithMessage attaches only to the EmailAddress check just before it, so the NotEmpty
        // failure uses the default message.
        RuleFor(c => c.Email).NotEmpty().EmailAddress() 
            .WithMessage("Email must be supplied.");

        RuleFor(c => c.RevenueName).NotEmpty()
            .WithMessage("Revenue name must be supplied.");

        RuleFor(c => c.AmountPaid).NotNull()
            .WithMessage("Amount Paid must have a value.")
            .Must(x => x > 0)
            .WithMessage("Amount Paid must be greater than 0.");
    }
}
