/*
 * Contract for reporting an exception asynchronously by email.
 */
using System;
using System.Threading.Tasks;

namespace Domain.Abstractions;

public interface IHandleException
{
   Task SendExceptionAsEmailAsync(Exception exception);
}
