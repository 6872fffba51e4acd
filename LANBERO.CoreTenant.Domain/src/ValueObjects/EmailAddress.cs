/*
 * Wraps an email address as a value object compared by its Address text. Instances are built only
 * through Create, which returns a failure result instead of throwing on bad input.
 */
using System.Text.RegularExpressions;

using LANBERO.Domain.ValueObjects;

namespace LANBERO.CoreTenant.Domain.ValueObjects
{
    public class EmailAddress : ValueObject
    {
        private EmailAddress() { }

        private EmailAddress(string address)
        {
            this.Address = address;
        }

        public string Address { get; init; }

        /// <summary>
        /// Rejects null, empty and whitespace-only input and text that is not an email address; a
        /// valid address is kept unchanged.
        /// </summary>
        public static Result<EmailAddress> Create(string address)
        {
            if (string.IsNullOrWhiteSpace(address))
            {
                return Result<EmailAddress>.Failure("address cannot be null or whitespace.");
            }

            else if (!IsValidEmail(address))
            {
                return Result<EmailAddress>.Failure("address is not a valid email address.");
            }
            else
            {
                return Result<EmailAddress>.Success(new EmailAddress(address));
            }
        }

        private static bool IsValidEmail(string email)
        {
            return Regex.IsMatch(email,
                @"^[\w.-]+@[a-zA-Z\d.-]+\.[a-zA-Z]{2,}$");
        }

        protected override IEnumerable<object?> GetEqualityComponents()
        {
            yield return this.Address;
        }

        /// <summary>
        /// Needs a non-null instance, since it reads Address directly.
        /// </summary>
        public static explicit operator string(EmailAddress v)
        {
            return v.Address;
        }
    }
}
