using Domain.Primitives;
using MediatR;

namespace Application.Abstractions;

/// <summary>
/// A request whose handler answers a Result of T.
/// </summary>
public interface IRequestWrapper<T> : IRequest<Result<T>>
{
}

public interface IHandlerWrapper<in TRequest, T> : IRequestHandler<TRequest, Result<T>>
    where TRequest : IRequestWrapper<T>
{
}
