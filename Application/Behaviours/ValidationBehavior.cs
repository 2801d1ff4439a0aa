/*
 * A MediatR pipeline step that runs every registered validator for a request before the handler
 * and turns all their failures into one ValidationException.
 */
using FluentValidation;
using MediatR;
using Application.Exceptions;
using ValidationException = Application.Exceptions.ValidationException;

namespace Application.Behaviours
{
    public class ValidationBehavior<TRequest, TResponse>
        : IPipelineBehavior<TRequest, TResponse>
        where TRequest : IRequest<TResponse>
    {
        private readonly IEnumerable<IValidator<TRequest>> _validators;


        public ValidationBehavior(IEnumerable<IValidator<TRequest>> validators)
        {
            _validators = validators;
        }

        public async Task<TResponse> Handle(
            TRequest request,
            RequestHandlerDelegate<TResponse> next,
            CancellationToken cancellationToken)
        {
            if (!_validators.Any())
            {
                return await next();
            }

            var context = new ValidationContext<TRequest>(request);

            // Every validator runs synchronously through Validate, and the failures from all of
            // them are gathered, each as a property name and message, before anything is thrown.
            var errors = _validators
                .Select(validator => validator.Validate(context))
                .Where(validationResult => validationResult.Errors.Any())
                .SelectMany(validationResult => validationResult.Errors)
                .Select(validationFailure => new ValidationError(
                    validationFailure.PropertyName,
                    validationFailure.ErrorMessage))
                .ToList();

            // A single failure stops the request: the handler never runs, and the exception
            // carries the whole list.
            if (errors.Any())
            {
                throw new ValidationException(errors);
            }

            return await next();
        }
    }
}
