using Bogus;
using Bogus.DataSets;

namespace IntegratedTestsTool.Console.Core;

/// <summary>
/// Exposes Bogus's stock dataset generators to test scripts as the
/// <c>Faker</c> object.  Each property is a dataset like
/// <c>Faker.Name</c> or <c>Faker.Internet</c> providing methods such as
/// <c>FirstName()</c> or <c>Email()</c>.
/// </summary>
public sealed class FakerContext
{
    /// <summary>
    /// There is one generator per context and no fixed seed, so values differ between calls and
    /// between runs.
    /// </summary>
    private readonly Faker _faker;

    /// <param name="locale">The Bogus locale to use, e.g. <c>"en"</c> or <c>"fr"</c>.</param>
    public FakerContext(string locale = "en")
    {
        // The locale selects Bogus's data set, e.g. "fr" for French names and addresses.
        _faker = new Faker(locale);
    }

    /// <summary>
    /// The Bogus <see cref="DataSets.Name"/> dataset — generates person names, job titles, etc.
    /// </summary>
    public Name Name
        => _faker.Name;

    /// <summary>
    /// The Bogus <see cref="DataSets.Internet"/> dataset — generates e-mail addresses, URLs, IP addresses, etc.
    /// </summary>
    public Internet Internet
        => _faker.Internet;

    /// <summary>
    /// The Bogus <see cref="DataSets.PhoneNumbers"/> dataset — generates formatted phone-number strings.
    /// </summary>
    public PhoneNumbers Phone
        => _faker.Phone;

    /// <summary>
    /// The Bogus <see cref="DataSets.Address"/> dataset — generates street, city, state, postal-code, and country strings.
    /// </summary>
    public Address Address
        => _faker.Address;

    /// <summary>
    /// The Bogus <see cref="DataSets.Date"/> dataset — generates <see cref="System.DateTime"/> and <see cref="System.DateTimeOffset"/> values.
    /// </summary>
    public Bogus.DataSets.Date Date
        => _faker.Date;

    /// <summary>
    /// The Bogus <see cref="DataSets.Lorem"/> dataset — generates Lorem Ipsum placeholder text.
    /// </summary>
    public Bogus.DataSets.Lorem Lorem
        => _faker.Lorem;

    /// <summary>
    /// The Bogus <see cref="DataSets.Finance"/> dataset — generates random amounts, accounts, and currencies.
    /// </summary>
    public Finance Finance
        => _faker.Finance;

    /// <summary>
    /// The Bogus <see cref="DataSets.Company"/> dataset — generates company names, suffixes, and catch-phrases.
    /// </summary>
    public Company Company
        => _faker.Company;

    /// <summary>
    /// The Bogus <see cref="Randomizer"/> — low-level source of random primitive values (int, double, bool, etc.).
    /// </summary>
    public Randomizer Random
        => _faker.Random;
}
