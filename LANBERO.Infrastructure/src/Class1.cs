/*
 * Declares an empty public class with no members or behavior.
 */
namespace LANBERO.Infrastructure
{
    public class Class1
    {
    }
}
