/*
 * Error categories, with None as the zero default value.
 */
namespace Domain.Primitives;

public enum Issues
{
    None,
    
    NullValue,
    
    CustomError
}
