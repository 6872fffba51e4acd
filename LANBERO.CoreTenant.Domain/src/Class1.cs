/*
 * Declares an empty public class with no members.
 */
namespace LANBERO.CoreTenant.Domain;

public class Class1
{
}
