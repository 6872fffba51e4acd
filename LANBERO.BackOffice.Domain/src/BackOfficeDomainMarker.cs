/*
 * Declares an empty public class, with no members or behaviour, in this namespace.
 */
namespace LANBERO.BackOffice.Domain;

public class BackOfficeDomainMarker
{

}
