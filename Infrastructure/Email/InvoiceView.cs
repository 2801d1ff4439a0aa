/*
 * Declares an empty public class with no members or behaviour.
 */
namespace Infrastructure.Email;

public class InvoiceView
{
}
