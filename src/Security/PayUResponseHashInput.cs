using System.Collections.Generic;
using Hostpanel.Sdk.Plugins.Diagnostics;

namespace Renrelia.Plugins.PayU.Security;

/// <summary>
/// Every value PayU's reverse hash covers, in the documented order, once. The
/// reply's own hash is accepted only if it equals one recomputed from these
/// inputs; whether additional charges are present decides which of the two
/// documented layouts applies.
/// </summary>
/// <param name="Key">The merchant key; redacted, kept for the canonical string only.</param>
/// <param name="TransactionId">The transaction id the reply names.</param>
/// <param name="Amount">The reply's amount, echoed verbatim.</param>
/// <param name="ProductInfo">The product information the checkout was signed with.</param>
/// <param name="FirstName">The buyer's first name; redacted.</param>
/// <param name="Email">The buyer's email; redacted.</param>
/// <param name="Status">The reply's raw status.</param>
/// <param name="UserFields">udf1 to udf10 in order; empty entries stay empty.</param>
/// <param name="AdditionalCharges">
/// charges-plus-surcharge, when present; decides which prefix applies. A present
/// but empty value is a present field, which is why this is nullable while the
/// ten UDFs are not.
/// </param>
internal sealed partial record PayUResponseHashInput(
    [property: SecretMember] string Key,
    string TransactionId,
    string Amount,
    string ProductInfo,
    [property: SecretMember] string FirstName,
    [property: SecretMember] string Email,
    string Status,
    IReadOnlyList<string> UserFields,
    string? AdditionalCharges);
