/*
 * Declares an abstract base request that carries a merchant DTO, is marked transactional and
 * expects a string result.
 */
using Application.Abstractions;
using Domain.Entities.MerchantSettings;

namespace Application.UseCases.MerchantSettings
{
    public abstract record MerchantCommand(
        MerchantDto Dto) : ITransactional, IRequestWrapper<string>;
}
