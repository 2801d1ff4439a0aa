using Domain.Dtos.AssessmentRepositoryService;
using Domain.Primitives;

namespace Application.Abstractions.ExternalServiceCommunication
{
    /// <summary>
    /// Reports paid assessments to the assessment repository.
    /// </summary>
    public interface INotifyAssessmentRepository
    {
        Task<Result<MessageClass>> NotifiyAssessmentRepositoryServiceAsync(CancellationToken cancellationToken = default);
    }
}
