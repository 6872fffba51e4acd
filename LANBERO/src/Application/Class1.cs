/*
 * Declares an empty public class that has no members or behavior.
 */
namespace LANBERO.Application;

public class Class1
{

}
