/*
 * Routes payment posting and verification to named gateways, and moves across a merchant's
 * configured gateways when one keeps failing. ProcessPaymentWithRoundRobinAsync drives the retry
 * path. It calls ProcessPaymentWithPaymentProviderAsync, clears or raises the gateway's failure
 * count, writes a log row through LogPaymentAsync, and then recurses with the same gateway or the
 * next one. GetNextGatewayAsync picks the next gateway from the newest logged index and the
 * provider list. Failure counts and transaction logs are written with Dapper in their own
 * transactions, but they are read back through the shared ApplicationDbContext.
 */
using Application.Abstractions;
using Application.Abstractions.ExternalServiceCommunication;
using Application.Dapper;
using Application.UseCases.Payments.PostTransaction;
using Application.UseCases.Payments.VerifyPaymentTransactions;
using Dapper;
using Domain.Entities.MerchantSettings;
using Domain.Entities.PaymentProviderSettings;
using Domain.Entities.PaymentProviderSettings.Model.PaymentProviderRequests.ElvelixPayment;
using Domain.Entities.PaymentProviderTransactionLogs;
using Domain.Primitives;
using Infrastructure.Contexts;
using Infrastructure.Helpers;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options; 
using Newtonsoft.Json;
using System.Data;

namespace Infrastructure.ExternalServiceCommunication
{
    public class PaymentProviderRouteService : IPaymentProviderRouteService
    {
        private readonly IElvelixPaymentService _iElvelixPaymentService;
        private readonly IPaymentProviderRepository _iPaymentProviderRepository;
        private readonly IMerchantTenantProvider _iMerchantTenantProvider;
        private readonly IMerchantRepository _imerchantRepository;
        /// <summary>
        /// Used only for reads; every write in this class goes through a connection from
        /// _iDapperFactory.
        /// </summary>
        private readonly ApplicationDbContext _dbContext;
        private readonly IDapperFactory _iDapperFactory;
        private readonly IDateTimeService _iDateTimeService;
        private readonly AppSettings _appSettings;
        /// <summary>
        /// Gates only ProcessPaymentWithRoundRobinAsync and belongs to this instance, so separate
        /// instances of the service do not share the limit.
        /// </summary>
        private readonly SemaphoreSlim _semaphore;

        public PaymentProviderRouteService(IElvelixPaymentService iElvelixPaymentService,
                                           IPaymentProviderRepository iPaymentProviderRepository,
                                           IMerchantTenantProvider iMerchantTenantProvider,
                                           IMerchantRepository imerchantRepository,
                                           ApplicationDbContext dbContext,
                                           IDapperFactory iDapperFactory,
                                           IDateTimeService iDateTimeService,
                                           IOptions<AppSettings> appSettings)
        {
            _iElvelixPaymentService = iElvelixPaymentService;
            _iPaymentProviderRepository = iPaymentProviderRepository;
            _iMerchantTenantProvider = iMerchantTenantProvider;
            _imerchantRepository = imerchantRepository;
            _dbContext = dbContext;
            _iDapperFactory = iDapperFactory;
            _iDateTimeService = iDateTimeService;
            _appSettings = appSettings.Value;
            // A configured MaxSemaphoreCount of 0 becomes 1. SemaphoreSlim throws
            // ArgumentOutOfRangeException when the initial count is negative or above the maximum,
            // so InitialSemaphoreCount must lie between 0 and that maximum.
            _semaphore = new SemaphoreSlim(_appSettings.InitialSemaphoreCount, _appSettings.MaxSemaphoreCount == 0 ? 1 : _appSettings.MaxSemaphoreCount);
        }

        /// <summary>
        /// Returns the name one place after the newest logged index, wrapping around the provider
        /// list, or null when the merchant has no providers. Example with providers A, B, C and a
        /// newest index of 1: (1 + 1) % 3 = 2 gives C. If C is the excluded gateway, one more step
        /// gives (2 + 1) % 3 = 0, which is A. Only one step is skipped, so a single provider that
        /// is also the excluded one is still returned.
        /// </summary>
        public async Task<string?> GetNextGatewayAsync(string? excludeFailProvider = null, CancellationToken cancellationToken = default)
        {
            // With an exclusion, the index comes from the newest successful log of any other
            // gateway, not from the gateway that just failed.
            int lastLoggedIndex = GetLastLoggedGatewayIndex(excludeFailProvider);

            // Fetch a list of ordered gateway prover for the merchant 
            var paymentProvidersResponse = await GetPaymentProvidersAsync(cancellationToken);
            if (paymentProvidersResponse.IsSuccess)
            {
                var paymentProviders = paymentProvidersResponse.Value
                    .Select(p => p.Name)
                    .ToList();

                // The modulo keeps the index in range even when the stored index came from a
                // longer provider list; for example, a stored 4 with 3 providers gives (4 + 1) % 3
                // = 2.
                var nextProviderIndex = ((lastLoggedIndex + 1) % paymentProviders.Count);
                // The gateway being switched away from is passed over.
                if (paymentProviders[nextProviderIndex] == excludeFailProvider)
                {
                    nextProviderIndex = (nextProviderIndex + 1) % paymentProviders.Count;
                }
                return paymentProviders?[nextProviderIndex];
            }
            return null;
        }

        /// <summary>
        /// Fails when the merchant has no providers: the repository returns null or an empty list.
        /// </summary>
        private async Task<Result<List<PaymentProvider>>> GetPaymentProvidersAsync(CancellationToken cancellationToken = default)
        {
          
            // No sorting happens here, so the order the repository returns is the rotation order.
            var paymentProviders = await _iPaymentProviderRepository.GetPaymentProvidersAsync(cancellationToken);

            if (paymentProviders == null || paymentProviders.Count == 0)
            {
                return Result.Failure<List<PaymentProvider>>(
                        new("PaymentProviderError.NotFound", "Payment provider(s) are yet to be configure for this merchant. kindly contact the admin.")
                );
            }

            // The list converts implicitly into a success result.
            return paymentProviders;
        }

        /// <summary>
        /// Returns the PaymentProviderIndex stored on the newest log, ordered by CreatedOn, or -1 when
        /// there is none, so that the next index starts at 0.
        /// </summary>
        private int GetLastLoggedGatewayIndex(string? excludeFailProvider = null)
        {
            PaymentTransactionLogs? lastLog = null;

            // A name that is empty or only whitespace counts as no exclusion and takes the
            // unfiltered branch.
            if (!string.IsNullOrWhiteSpace(excludeFailProvider))
            {
                // Runs synchronously on the shared context; TransactionStatus true marks rows that
                // were logged after a successful payment.
                lastLog = _dbContext.PaymentTransactionLogs
                        .Where(x => (x.PaymentProviderName != excludeFailProvider) && (x.TransactionStatus == true))
                        .OrderByDescending(p => p.CreatedOn)
                        .FirstOrDefault();

                if (lastLog is not null)
                {
                    return lastLog.PaymentProviderIndex;
                }
                else
                {
                    return -1;
                }
            }
            else
            {
                // Without an exclusion, the newest row is used whether it logged a success or a
                // failure, so every logged attempt moves the rotation on.
                lastLog = _dbContext.PaymentTransactionLogs.OrderByDescending(p => p.CreatedOn).FirstOrDefault();
                if (lastLog is not null)
                {
                    return lastLog.PaymentProviderIndex;
                }
                else
                {
                    return -1;
                }
            }
        }

        /// <summary>
        /// Inserts one log row and returns the number of affected rows that Dapper reports, which
        /// is 1 when the insert succeeds. The CreatedOn stamped here is the column
        /// GetLastLoggedGatewayIndex orders by.
        /// </summary>
        public async Task<int> SaveCurrentGatewayIndexAndPaymentAsync(int paymentProviderIndex, Guid paymentProviderId,
                                                                     PaymentProviderTransactionLogRequest request, bool transactionStatus)
        {
            using IDbConnection db = _iDapperFactory.CreateConnection();
            using IDbTransaction transaction = db.BeginTransaction();
            // If the insert throws, the commit is skipped, so the transaction is disposed without
            // being committed and the exception reaches the caller.
            try
            {
                string sql = @"INSERT INTO ""Gateway"".""PaymentTransactionLogs""
(""Id"", ""PaymentProviderIndex"", ""PaymentProviderId"", ""PaymentProviderName"", ""Amount"", ""TransactionReferenceNumber"" , ""TransactionStatus"", ""CreatedOn"")
VALUES(@Id, @PaymentProviderIndex, @ProviderId, @PaymentProviderName, @Amount, @TransactionReferenceNumber, @TransactionStatus, @CreatedOn);";

                var paymentProviderLogid = Guid.NewGuid();
                var createdOn = DateTime.UtcNow;
                // Property names match the @ placeholders in the SQL; the provider id is exposed
                // as ProviderId to fit @ProviderId.
                object? parameter = new
                {
                    Id = paymentProviderLogid,
                    paymentProviderIndex,
                    ProviderId = paymentProviderId,
                    PaymentProviderName = request.PaymentGatewayName,
                    Amount = request.AmountPaid,
                    TransactionReferenceNumber = request.TransactionRefNumber,
                    TransactionStatus = transactionStatus,
                    CreatedOn = createdOn
                };

                int record = await db.ExecuteAsync(sql, parameter, transaction);
                _iDapperFactory.CommitTransaction(transaction);
                return record;
            }
            finally
            {
                transaction?.Dispose();
                db?.Dispose();
            }
        }

        /// <summary>
        /// The stored PaymentProviderIndex is not the position of the gateway that was used. It is
        /// the newest logged index plus one, wrapped by the provider count, so it moves on by one
        /// for every row logged. Example with 3 providers and no rows: 0 is stored first, then 1, 2
        /// and 0 on later calls.
        /// </summary>
        public async Task<int> LogPaymentAsync(PaymentProviderTransactionLogRequest request, bool success)
        {
            int lastLoggedIndex = GetLastLoggedGatewayIndex();

            // Get the list of available gateway priority for the merchant
            var paymentProviders = await GetPaymentProvidersAsync();
            // Calculate the next index using modulo arithmetic to cycle through the list
            var nextProviderIndex = (lastLoggedIndex + 1) % paymentProviders.Value.Count;

            // The match against request.PaymentGatewayName uses string.Equals, which is exact and
            // case-sensitive.
            var selectedGateway = paymentProviders.Value
                                            .Where(p => p.Name.Equals(request.PaymentGatewayName)).FirstOrDefault();

            var currentProviderId = selectedGateway?.Id;

            return await SaveCurrentGatewayIndexAndPaymentAsync(nextProviderIndex, currentProviderId.Value, request, success);
        }

        /// <summary>
        /// Reads untracked, so a count written through Dapper after the context last loaded the row
        /// is still seen. A gateway with no row counts as 0.
        /// </summary>
        public async Task<int> GetGatewayFailureCountAsync(string paymentProviderName)
        {
            var data = await _dbContext.PaymentGatewayFailureLogs.AsNoTracking()
                                        .Where(x => x.PaymentProviderName == paymentProviderName).FirstOrDefaultAsync();

            return data?.FailureCount ?? 0;
        }

        /// <summary>
        /// Creates the failure row with a count of 1 on the first failure, and adds 1 to the stored
        /// count after that. The read goes through EF Core, untracked so that it sees the count the
        /// last write left, while the write goes through the Dapper transaction.
        /// </summary>
        public async Task IncrementGatewayFailureCountAsync(string paymentProviderName, Guid paymentProviderId)
        {
            using IDbConnection db = _iDapperFactory.CreateConnection();
            using IDbTransaction transaction = db.BeginTransaction();
            try
            {
                // Starts at 1 for a new row. In the update branch it is replaced by the stored
                // count plus 1, so a stored 2 becomes 3.
                var defaultFailureCount = 1;

                var existingFailureLog = await _dbContext.PaymentGatewayFailureLogs.AsNoTracking()
                                        .Where(x => x.PaymentProviderName == paymentProviderName)
                                        .FirstOrDefaultAsync();

                if (existingFailureLog is null)
                {
                    var sql = @"INSERT INTO ""Gateway"".""PaymentGatewayFailureLogs""
(""Id"", ""PaymentProviderName"", ""PaymentProviderId"", ""FailureCount"" , ""LastUpdatedOn"")
VALUES(@Id, @PaymentProviderName, @PaymentProviderId, @FailureCount, @LastUpdatedOn);";

                    object? parameter = new
                    {
                        Id = Guid.NewGuid(),
                        PaymentProviderName = paymentProviderName,
                        PaymentProviderId = paymentProviderId,
                        FailureCount = defaultFailureCount,
                        LastUpdatedOn = _iDateTimeService.NowUtc,
                    };

                    await db.ExecuteAsync(sql, parameter, transaction);

                }
                else
                {
                    defaultFailureCount = existingFailureLog?.FailureCount ?? 0;

                    defaultFailureCount = defaultFailureCount + 1;

                    // The update matches on the PaymentProviderId held by the existing row, not on
                    // the paymentProviderId argument.
                    var updateSql = @"
                        UPDATE ""Gateway"".""PaymentGatewayFailureLogs""
                        SET ""LastUpdatedOn"" = @LastUpdatedOn,
                            ""FailureCount""  = @FailureCount
                        WHERE ""PaymentProviderId"" = @ProviderId";

                    object? parameter = new
                    {
                        ProviderId = existingFailureLog.PaymentProviderId.Value,
                        LastUpdatedOn = _iDateTimeService.NowUtc,
                        FailureCount = defaultFailureCount,
                    };

                    await db.ExecuteAsync(updateSql, parameter, transaction);
                }

                // Both branches write inside the Dapper transaction, and nothing is saved until
                // this commit.
                _iDapperFactory.CommitTransaction(transaction);
            }
            finally
            {
                transaction?.Dispose();
                db?.Dispose();
            }


        }

        /// <summary>
        /// Sets the count to 0, matching by name. A gateway that has never failed has no row, so
        /// the update changes nothing and no row is created.
        /// </summary>
        public async Task ResetGatewayFailureCountAsync(string paymentProviderName)
        {
            using IDbConnection db = _iDapperFactory.CreateConnection();
            using IDbTransaction transaction = db.BeginTransaction();
            try
            {
                var updateSql = @"
                        UPDATE ""Gateway"".""PaymentGatewayFailureLogs""
                        SET ""LastUpdatedOn"" = @LastUpdatedOn,
                            ""FailureCount""  = @FailureCount
                        WHERE ""PaymentProviderName""  = @PaymentProviderName ";

                object? parameter = new
                {
                    PaymentProviderName = paymentProviderName,
                    LastUpdatedOn = _iDateTimeService.NowUtc,
                    FailureCount = 0,
                };

                await db.ExecuteAsync(updateSql, parameter, transaction);
                _iDapperFactory.CommitTransaction(transaction);
            }
            finally
            {
                transaction?.Dispose();
                db?.Dispose();
            }

        }

        /// <summary>
        /// Returns success only for ElvelixPaymentSwitch when the gateway accepts the request. The
        /// other known names always return the not-authorized failure, and unknown names return an
        /// unknown-provider failure. Any exception becomes a failure result.
        /// </summary>
        public async Task<Result<PostTransactionResponse>?> ProcessPaymentWithPaymentProviderAsync(Domain.Entities.PaymentTransactionsLog.CreateTransactionLogDto request,
                                                                                                   string paymentProviderName,
                                                                                                   CancellationToken cancellationToken = default)
        {
            try
            {
                Result<InitializePaymentsResponseDetails>? result;
                // Names are matched exactly and case-sensitively, as a C# string switch does.
                switch (paymentProviderName)
                {
                    // Only this branch contacts a gateway service.
                    case "ElvelixPaymentSwitch":
                        Console.WriteLine($"Processing payment with {paymentProviderName} for TransactionReferenceNumber: {request.TransactionReferenceNumber}");
                        // The arguments are positional, so their order must follow the
                        // ElvelixPaymentRequest constructor.
                        ElvelixPaymentRequest elvelixPaymentRequest = new ElvelixPaymentRequest
                            (request.RevenueCode,
                             request.RevenueName,
                             request.AgencyCode,
                             request.AgencyName,
                             request.Email,
                             request.AssessmentNumber,
                             request.AmountPaid,
                             request.TransactionReferenceNumber,
                             request.PayerUtin,
                             request.PaymentPeriod,
                             request.AssessedAmount,
                             request.Surname,
                             request.OtherNames);
                        result = await _iElvelixPaymentService.PostTransactionToPaymentProviderAsync(elvelixPaymentRequest, cancellationToken);

                        if (result.IsSuccess)
                        {

                            // TransactionRefNo is read back from the request just built, and the
                            // gateway's payment URL is returned as PostParamsToExpress.
                            return Result.Success(new PostTransactionResponse()
                            {
                                TransactionRefNo = elvelixPaymentRequest.TransactionId,
                                PostParamsToExpress = result.Value.Data.PaymentUrl,
                                ResponseCode = result.Value.ResponseCode,
                                ResponseMessage = result.Value.ResponseMessage,
                            });

                        }

                        break;

                    // InterSwitch, SystemSpecs and FlutterWave each wait 100 ms and return the
                    // not-authorized failure without contacting any gateway.
                    case "InterSwitch":
                        Console.WriteLine($"Processing payment with {paymentProviderName} for TransactionReferenceNumber:  {request.TransactionReferenceNumber}");
                        await Task.Delay(100);

                        return UnAuthorizedPostPaymentProviderMessage(paymentProviderName);

                    case "SystemSpecs":
                        Console.WriteLine($"Processing payment with {paymentProviderName} for TransactionReferenceNumber:  {request.TransactionReferenceNumber}");
                        await Task.Delay(100);

                        return UnAuthorizedPostPaymentProviderMessage(paymentProviderName);

                    case "FlutterWave":
                        Console.WriteLine($"Processing payment with {paymentProviderName} for TransactionReferenceNumber:   {request.TransactionReferenceNumber}");
                        await Task.Delay(100);


                        return UnAuthorizedPostPaymentProviderMessage(paymentProviderName);

                    // Unrecognised names fail with a code separate from the not-authorized one, so
                    // callers can tell the two apart.
                    default:
                        Console.WriteLine($"Unknown gateway: {paymentProviderName}");

                        return Result.Failure<PostTransactionResponse>(
                                new("PaymentProviderRouteService.Exeception", $"Unknown payment provider: {paymentProviderName}")
                        );

                } // END OF THE SWITCH CASE STATEMENT 

                // This is reached only through the ElvelixPaymentSwitch branch when the call
                // failed, which is the only path that assigns result.
                return Result.Failure<PostTransactionResponse>(
                        new("PaymentProviderRouteService.NotSuccessful", $"Transaction request unsuccessful: { result.Error.Name}")
            );

            }
            catch (Exception e)
            {
                // Exceptions from building the request or from the gateway call, cancellation
                // included, become a failure result here, so callers receive a result instead of
                // an exception.
                Console.WriteLine($"Error processing payment with {paymentProviderName}: {e.Message}");

                return Result.Failure<PostTransactionResponse>(
                        new("PaymentProviderRouteService.Exeception", $"Error processing payment with {paymentProviderName}: {e.Message}")
                );
            }
        }

        /// <summary>
        /// Picks the gateway by request.PaymentGateWay. Only ElvelixPaymentSwitch really verifies,
        /// and its whole response is kept as JSON in JsonResponse.
        /// </summary>
        public async Task<Result<VerifyPaymentTransactionResponse>?> VerifyPaymentWithPaymentProviderAsync(Application.UseCases.Payments.VerifyPaymentTransactions.VerifyPaymentRequest request,
                                                                                          CancellationToken cancellationToken = default)
        {
            try
            {
                // The gateway comes from the request itself, not from the rotation.
                var paymentProviderName = request.PaymentGateWay;

                switch (paymentProviderName)
                {
                    case "InterSwitch":
                        Console.WriteLine($"Verifying payment with {paymentProviderName} for TransactionReferenceNumber:  {request.TransactionId}");
                        await Task.Delay(100);
                        return UnAuthorizedVerifyPaymentProviderMessage(paymentProviderName);

                    case "SystemSpecs":
                        Console.WriteLine($"Verifying payment with {request.PaymentGateWay} for TransactionReferenceNumber:  {request.TransactionId}");
                        await Task.Delay(100);
                        return UnAuthorizedVerifyPaymentProviderMessage(paymentProviderName);

                    case "FlutterWave":
                        Console.WriteLine($"Verifying payment with {request.PaymentGateWay} for TransactionReferenceNumber:   {request.TransactionId}");
                        await Task.Delay(100);
                        return UnAuthorizedVerifyPaymentProviderMessage(paymentProviderName);

                    case "ElvelixPaymentSwitch":
                        Console.WriteLine($"Verifying payment with {paymentProviderName} for TransactionReferenceNumber: {request.TransactionId}");

                        var elvelixPaymentVerifyPaymentRequest = new ElvelixPaymentVerifyPaymentRequest()
                        {
                            TransactionId = request.TransactionId,
                        };

                       // Cancellation reaches the gateway call; if that raises an exception, the
                       // catch below turns it into a failure result.
                       var result = await _iElvelixPaymentService.VerifyPaymentTransactionsAsync(elvelixPaymentVerifyPaymentRequest, cancellationToken);

                        if (result.IsSuccess)
                        {
                            // When Data is missing, the reference, amount and payment-reference
                            // fields stay null while the response code and message are still
                            // copied.
                            return Result.Success(new VerifyPaymentTransactionResponse()
                            {
                                TransactionReferenceNumber = result.Value?.Data?.TransactionId,
                                JsonResponse = JsonConvert.SerializeObject(result.Value),
                                AmountPaid = result.Value?.Data?.Amount,
                                PaymentReferenceNumber = result.Value?.Data?.PaymentReference,
                                ResponseCode = result.Value.ResponseCode,
                                ResponseMessage = result.Value?.ResponseMessage,
                            });
                        }
                        else
                        {
                            // The gateway's error name becomes the message under a fixed error
                            // code.
                            return Result.Failure<VerifyPaymentTransactionResponse>(
                                     new("VerifyPaymentTransactionResponseError", result.Error.Name)
                                 );
                        }

                    // Unrecognised names fail without any delay or gateway call.
                    default:
                        Console.WriteLine($"Unknown gateway: {request.PaymentGateWay}");
                        return Result.Failure<VerifyPaymentTransactionResponse>(
                                new("PaymentProviderRouteService.Exeception", $"Unknown payment provider: {paymentProviderName}")
                        );
                }

            }
            catch (Exception e)
            {
                // Every exception in verification ends here and is returned under a code different
                // from the unknown-provider one.
                Console.WriteLine($"Error verifying payment with {request.PaymentGateWay}: {e.Message}");

                return Result.Failure<VerifyPaymentTransactionResponse>(
                        new("VerifyPaymentTransactionResponseError.Exeception", $"Error verifying payment with {request.PaymentGateWay}: {e.Message}")
                    );
            }
        }

        /// <summary>
        /// Builds the fixed not-authorized failure for the three placeholder post branches; the
        /// verify variant below carries the same code and text.
        /// </summary>
        private Result<PostTransactionResponse> UnAuthorizedPostPaymentProviderMessage(string paymentProviderName)
        {
            return Result.Failure<PostTransactionResponse>(
                    new("UnAuthorizedPaymentProvider", $"The available payment provider {paymentProviderName} is not authorized to process this transaction. Kindly contact our admin. Thanks.")
                );
        }

        private Result<VerifyPaymentTransactionResponse> UnAuthorizedVerifyPaymentProviderMessage(string paymentProviderName)
        {
            return Result.Failure<VerifyPaymentTransactionResponse>(
                    new("UnAuthorizedPaymentProvider", $"The available payment provider {paymentProviderName} is not authorized to process this transaction. Kindly contact our admin. Thanks.")
            );
        }

        /// <summary>
        /// Tries the selected gateway. On success the gateway's failure count is cleared and a
        /// successful log is written. On failure a failed attempt is logged, the failure count goes
        /// up, and the call retries recursively: with the same gateway until its count reaches
        /// allowFailedWindowCount, then with the next gateway. paymentProviderCount is the number of
        /// gateways left to try, this one included; when the last one reaches its window the
        /// payment fails.
        /// </summary>
        public async Task<Result<PostTransactionResponse>?> ProcessPaymentWithRoundRobinAsync(Domain.Entities.PaymentTransactionsLog.CreateTransactionLogDto request,
          string? selectedGateway, int paymentProviderCount, int allowFailedWindowCount = 2, CancellationToken cancellationToken = default)
        {
            // A cancelled wait throws before the try block, so finally does not release a slot
            // that was never taken.
            await _semaphore.WaitAsync(cancellationToken);
            // Marks that this call already handed its slot back before recursing, so finally must
            // not release it a second time. Releasing past the maximum throws
            // SemaphoreFullException.
            var released = false;
            try
            {
                var paymentProviderTransactionLogRequest = new PaymentProviderTransactionLogRequest()
                {
                    TransactionRefNumber = request.TransactionReferenceNumber,
                    PaymentGatewayName = selectedGateway,
                    AmountPaid = request.AmountPaid
                };

                // The result is read synchronously through .Result. The called method already
                // turns exceptions into failure results, so a failed attempt arrives here as a
                // result.
                var paymentSuccess = this.ProcessPaymentWithPaymentProviderAsync(request, selectedGateway, cancellationToken).Result;

                if (paymentSuccess.IsSuccess)
                {
                    // The count is cleared first and a success row is logged after it, which also
                    // moves the stored rotation index on.
                    await this.ResetGatewayFailureCountAsync(paymentProviderName: selectedGateway);
                    await this.LogPaymentAsync(paymentProviderTransactionLogRequest, success: true);
                    return paymentSuccess;
                }

                // Counts the gateway switch made by this call; it becomes 1 only when the failure
                // window is reached.
                int retryPaymentProviderCount = 0;

                // The failure row needs the provider's id. For a name the repository cannot find,
                // the failure count is not raised.
                var paymentProvider = await _iPaymentProviderRepository.GetProviderByNameAsync(selectedGateway, cancellationToken);
                if (paymentProvider is not null)
                {
                    await IncrementGatewayFailureCountAsync(paymentProviderName: selectedGateway, paymentProviderId: paymentProvider.Id.Value);
                }

                // The failed attempt is logged too, so the rotation index also moves on after
                // failures.
                await this.LogPaymentAsync(paymentProviderTransactionLogRequest, success: false);
                // The count is read back after the increment. With the default window of 2, a
                // gateway's first failure leaves 1 and the same gateway is retried; the second
                // leaves 2 and the call switches.
                var currentPaymentProviderApiFailCount = await GetGatewayFailureCountAsync(paymentProviderName: selectedGateway);

                // A count already above the window, left from earlier runs, also switches to the
                // next gateway.
                if (currentPaymentProviderApiFailCount >= allowFailedWindowCount)
                {
                    retryPaymentProviderCount = retryPaymentProviderCount + 1;

                    // Getting the next payment provider
                    var nextPaymentProviderName = await GetNextGatewayAsync(excludeFailProvider: selectedGateway, cancellationToken);
                    // Example with gateways A, B, C and paymentProviderCount 3: A reaches its
                    // window and B is tried with 2, then B reaches it and C is tried with 1. When
                    // C reaches its window, 1 >= 1 ends the process with the all-busy failure.
                    if (nextPaymentProviderName is null || retryPaymentProviderCount >= paymentProviderCount)
                    {
                        return Result.Failure<PostTransactionResponse>(
                           new("PaymentProvider.Failure", $"We are sorry. All payment provider are busy right now. Please try again later or contact support.")
                        );
                    }

                    // The next attempt waits for the semaphore itself, so this call hands it back first.
                    _semaphore.Release();
                    released = true;
                    // The remaining count drops by one for each gateway left behind.
                    return await ProcessPaymentWithRoundRobinAsync(request, nextPaymentProviderName, paymentProviderCount - retryPaymentProviderCount, allowFailedWindowCount, cancellationToken);
                }
                // retryPaymentProviderCount is still 0 here, so this failure is returned only when
                // paymentProviderCount is zero or less. Otherwise the same gateway is tried again
                // with paymentProviderCount unchanged.
                if (retryPaymentProviderCount >= paymentProviderCount)
                {
                    return Result.Failure<PostTransactionResponse>(
                           new("PaymentProvider.Failure", $"We are sorry. All payment routes are busy. Please try again or contact support.")
                        );
                }
                else
                {
                    // The slot is handed back before retrying the same gateway, for the same
                    // reason as in the switch branch.
                    _semaphore.Release();
                    released = true;
                    return await ProcessPaymentWithRoundRobinAsync(request, selectedGateway, paymentProviderCount, allowFailedWindowCount, cancellationToken);
                }
            }
            finally
            {
                // Covers every return and exception that has not already handed the slot back.
                if (!released)
                {
                    _semaphore.Release();
                }
            }
        }
    }
}
