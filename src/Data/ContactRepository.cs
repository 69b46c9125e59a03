/*
 * Loads and saves address-book contacts in SQLite, keeping the flat columns of each contacts row
 * in step with its child rows: numbers, e-mails, company links, structured addresses and web
 * links. GetAll reads companies first, then contacts, then the child tables, and attaches each
 * child row to its owner through in-memory dictionaries keyed by id. Save normalises the contact
 * in memory, turns company names into company ids, then upserts the row and rewrites every child
 * list inside one transaction. Imports from an external provider run UpsertExternal, then
 * RemoveExternalExcept, then SyncDerived in one transaction, matching rows by an external id of
 * the form "person|numberKey".
 */
using System.Data;
using System.Globalization;
using Microsoft.Data.Sqlite;
using TelephoneSip.Contacts;
using TelephoneSip.Core;

namespace TelephoneSip.Data;

/// <summary>
/// Holds no state besides the Database; each public method opens, uses and disposes its own
/// connection.
/// </summary>
public sealed class ContactRepository
{
	/// <summary>
	/// The order here is the order of the ordinal indexes read in GetAll (0 = id … 30 =
	/// updated_by), so adding or moving a column means shifting those reader indexes too.
	/// </summary>
	private const string Columns =
		"id, name, number, favorite, company, case_name, hourly_rate, address, " +
		"postal_code, city, country, annotation, source, external_id, email, " +
		"created_at, updated_at, first_name, last_name, job_title, company_id, " +
		"relation_type, consent, consent_at, address2, linkedin, website, language, " +
		"photo_path, created_by, updated_by";

	private readonly Database _database;

	public ContactRepository(Database database)
	{
		_database = database;
	}

	/// <summary>Current operating-system user: the author of every modification.</summary>
	public static string CurrentUser => Environment.UserName;

	/// <summary>
	/// Runs six queries one after another on a single connection. Companies are read first so that
	/// contacts can point at them, and byId lets the number, e-mail and link rows find their
	/// contact. Child rows whose contact or company id is not loaded are skipped silently. The list
	/// comes back sorted by name, case-insensitively, then by id.
	/// </summary>
	public List<Contact> GetAll()
	{
		var contacts = new List<Contact>();
		using var connection = _database.Open();

		// One Company instance per id, so every contact linked to the same company shares that
		// object in its CompanyRefs.
		var companies = new Dictionary<long, Company>();
		using (var command = connection.CreateCommand())
		{
			command.CommandText =
				"SELECT id, name, siret, vat, website, phone, address, address2, " +
				"postal_code, city, country, email_domain, logo_path, logo_checked, " +
				"annotation, favorite, email FROM companies;";
			using var reader = command.ExecuteReader();
			while (reader.Read())
			{
				// Favorite is read as an integer with no NULL check; 0 gives false and any other
				// value gives true. The nullable text columns go through Str and come back as
				// null.
				companies[reader.GetInt64(0)] = new Company
				{
					Id = reader.GetInt64(0),
					Name = reader.GetString(1),
					Siret = Str(reader, 2),
					Vat = Str(reader, 3),
					Website = Str(reader, 4),
					Phone = Str(reader, 5),
					Address = Str(reader, 6),
					Address2 = Str(reader, 7),
					PostalCode = Str(reader, 8),
					City = Str(reader, 9),
					Country = Str(reader, 10),
					EmailDomain = Str(reader, 11),
					LogoPath = Str(reader, 12),
					LogoChecked = Str(reader, 13),
					Annotation = Str(reader, 14),
					IsFavorite = reader.GetInt64(15) != 0,
					Email = Str(reader, 16)
				};
			}
		}

		var byId = new Dictionary<long, Contact>();
		using (var command = connection.CreateCommand())
		{
			// The list order of the result comes from this ORDER BY; later passes keep it because
			// they work on byId and on this list.
			command.CommandText =
				"SELECT " + Columns + " FROM contacts ORDER BY name COLLATE NOCASE, id;";
			using var reader = command.ExecuteReader();
			while (reader.Read())
			{
				var contact = new Contact
				{
					Id = reader.GetInt64(0),
					Name = reader.GetString(1),
					Number = reader.GetString(2),
					IsFavorite = reader.GetInt64(3) != 0,
					Company = Str(reader, 4),
					CaseName = Str(reader, 5),
					HourlyRate = reader.IsDBNull(6) ? null : reader.GetDouble(6),
					Address = Str(reader, 7),
					PostalCode = Str(reader, 8),
					City = Str(reader, 9),
					Country = Str(reader, 10),
					Annotation = Str(reader, 11),
					Source = Str(reader, 12),
					ExternalId = Str(reader, 13),
					Email = Str(reader, 14),
					CreatedAt = ReadDate(reader, 15),
					UpdatedAt = ReadDate(reader, 16),
					FirstName = Str(reader, 17),
					LastName = Str(reader, 18),
					JobTitle = Str(reader, 19),
					CompanyId = reader.IsDBNull(20) ? null : reader.GetInt64(20),
					RelationType = Str(reader, 21),
					Consent = Str(reader, 22),
					ConsentAt = ReadDate(reader, 23),
					Address2 = Str(reader, 24),
					LinkedIn = Str(reader, 25),
					Website = Str(reader, 26),
					Language = Str(reader, 27),
					PhotoPath = Str(reader, 28),
					CreatedBy = Str(reader, 29),
					UpdatedBy = Str(reader, 30)
				};
				contacts.Add(contact);
				byId[contact.Id] = contact;
			}
		}

		using (var command = connection.CreateCommand())
		{
			// Ordering by position, then id, adds the numbers in their stored order, so Numbers[0]
			// is the position-0 row that Save fills from the flat number.
			command.CommandText =
				"SELECT id, contact_id, label, number FROM contact_numbers ORDER BY contact_id, position, id;";
			using var reader = command.ExecuteReader();
			while (reader.Read())
			{
				if (byId.TryGetValue(reader.GetInt64(1), out var owner))
				{
					owner.Numbers.Add(new ContactNumber
					{
						Id = reader.GetInt64(0),
						Label = reader.GetString(2),
						Number = reader.GetString(3)
					});
				}
			}
		}

		using (var command = connection.CreateCommand())
		{
			command.CommandText =
				"SELECT id, contact_id, label, email FROM contact_emails ORDER BY contact_id, position, id;";
			using var reader = command.ExecuteReader();
			while (reader.Read())
			{
				if (byId.TryGetValue(reader.GetInt64(1), out var owner))
				{
					owner.Emails.Add(new ContactEmail
					{
						Id = reader.GetInt64(0),
						Label = reader.GetString(2),
						Email = reader.GetString(3)
					});
				}
			}
		}

		using (var command = connection.CreateCommand())
		{
			command.CommandText =
				"SELECT contact_id, company_id FROM contact_companies ORDER BY contact_id, position, id;";
			using var reader = command.ExecuteReader();
			while (reader.Read())
			{
				// The Contains check drops a duplicate link row for the same company; it compares
				// instances, which works because companies holds a single object per id.
				if (byId.TryGetValue(reader.GetInt64(0), out var contact) &&
				    companies.TryGetValue(reader.GetInt64(1), out var company) &&
				    !contact.CompanyRefs.Contains(company))
				{
					contact.CompanyRefs.Add(company);
				}
			}
		}

		using (var command = connection.CreateCommand())
		{
			command.CommandText =
				"SELECT company_id, label, number FROM company_numbers ORDER BY company_id, position, id;";
			using var reader = command.ExecuteReader();
			while (reader.Read())
			{
				if (companies.TryGetValue(reader.GetInt64(0), out var company))
				{
					// Company numbers get no Id, unlike contact numbers.
					company.Numbers.Add(new ContactNumber
					{
						Label = reader.GetString(1),
						Number = reader.GetString(2)
					});
				}
			}
		}

		foreach (var contact in contacts)
		{
			// Example: links give refs [B, A] and CompanyId points at A, so the list becomes [A,
			// B]. A CompanyId with no link row still puts its company in front.
			if (contact.CompanyId is { } companyId &&
			    companies.TryGetValue(companyId, out var preferred))
			{
				// The contact's own company is always the first of the list.
				contact.CompanyRefs.Remove(preferred);
				contact.CompanyRefs.Insert(0, preferred);
			}
			// Built after the reordering, so CompanyNames[0] is the main company; Save reads this
			// list to rebuild the company links.
			contact.CompanyNames = contact.CompanyRefs.Select(c => c.Name).ToList();
		}

		// Structured postal addresses and web links: the canonical store for both.
		var contactAddresses = AddressStore.LoadAll(connection, "contact");
		var companyAddresses = AddressStore.LoadAll(connection, "company");
		var contactLinks = LinkStore.LoadAll(connection, "contact");
		var companyLinks = LinkStore.LoadAll(connection, "company");
		foreach (var company in companies.Values)
		{
			if (companyAddresses.TryGetValue(company.Id, out var addrs))
			{
				company.Addresses = addrs;
			}
			if (companyLinks.TryGetValue(company.Id, out var links))
			{
				company.Links = links;
			}
		}
		foreach (var contact in contacts)
		{
			if (contactAddresses.TryGetValue(contact.Id, out var addrs))
			{
				contact.Addresses = addrs;
			}
			if (contactLinks.TryGetValue(contact.Id, out var links))
			{
				contact.Links = links;
			}
			// External contacts (Google, Microsoft) only carry flat columns:
			// lift them into the in-memory model.
			if (contact.Numbers.Count == 0 && contact.Number.Trim().Length > 0)
			{
				contact.Numbers.Add(new ContactNumber
				{
					Label = ContactLabels.GuessNumberLabel(contact.Number),
					Number = contact.Number
				});
			}
			if (contact.Emails.Count == 0 && !string.IsNullOrWhiteSpace(contact.Email))
			{
				contact.Emails.Add(new ContactEmail { Email = contact.Email.Trim() });
			}
		}
		return contacts;
	}

	/// <summary>
	/// Updates the contact instance in place before any database work, then writes the row and all
	/// its lists in one transaction and returns the row id. Id 0 means a new contact; any other
	/// value updates that row. The favorite flag is not part of either statement, so only
	/// SetFavorite changes it.
	/// </summary>
	public long Save(Contact contact)
	{
		// The full name is kept up to date for search and for displays that stay flat.
		var full = Contact.FullName(contact.FirstName, contact.LastName);
		// An empty full name leaves the existing Name as it is, so a contact with no first or last
		// name keeps its display name.
		if (full.Length > 0)
		{
			contact.Name = full;
		}

		// Normalisation of the channels: the first number and e-mail feed the flat columns.
		contact.Numbers = contact.Numbers.Where(n => n.Number.Trim().Length > 0).ToList();
		if (contact.Numbers.Count == 0 && contact.Number.Trim().Length > 0)
		{
			contact.Numbers.Add(new ContactNumber
			{
				Label = ContactLabels.GuessNumberLabel(contact.Number),
				Number = contact.Number.Trim()
			});
		}
		contact.Number = contact.Numbers.Count > 0 ? contact.Numbers[0].Number.Trim() : contact.Number.Trim();

		contact.Emails = contact.Emails.Where(e => e.Email.Trim().Length > 0).ToList();
		if (contact.Emails.Count == 0 && !string.IsNullOrWhiteSpace(contact.Email))
		{
			contact.Emails.Add(new ContactEmail { Email = contact.Email.Trim() });
		}
		// Unlike Number, which keeps its trimmed flat value, Email becomes null when no e-mail
		// entry is left.
		contact.Email = contact.Emails.Count > 0 ? contact.Emails[0].Email.Trim() : null;

		// Structured addresses and web links: flat columns follow the main ones.
		contact.Addresses = contact.Addresses.Where(a => !a.IsEmpty).ToList();
		if (contact.Addresses.Count == 0 &&
		    (!string.IsNullOrWhiteSpace(contact.Address) || !string.IsNullOrWhiteSpace(contact.City) ||
		     !string.IsNullOrWhiteSpace(contact.PostalCode)))
		{
			contact.Addresses.Add(new PostalAddress
			{
				Address = contact.Address ?? "",
				Address2 = contact.Address2 ?? "",
				PostalCode = contact.PostalCode ?? "",
				City = contact.City ?? "",
				Country = contact.Country ?? ""
			});
		}
		// The flat Website and LinkedIn become links labelled "web" and "linkedin" only when no
		// link has a URL; both flat columns are then read back from the first link carrying that
		// label.
		contact.Links = contact.Links.Where(l => !string.IsNullOrWhiteSpace(l.Url)).ToList();
		if (contact.Links.Count == 0)
		{
			if (!string.IsNullOrWhiteSpace(contact.Website))
			{
				contact.Links.Add(new WebLink { Label = "web", Url = contact.Website.Trim() });
			}
			if (!string.IsNullOrWhiteSpace(contact.LinkedIn))
			{
				contact.Links.Add(new WebLink { Label = "linkedin", Url = contact.LinkedIn.Trim() });
			}
		}
		contact.Website = LinkStore.First(contact.Links, "web");
		contact.LinkedIn = LinkStore.First(contact.Links, "linkedin");
		var mainAddress = contact.Addresses.FirstOrDefault();
		contact.Address = mainAddress?.Address;
		contact.Address2 = mainAddress?.Address2;
		contact.PostalCode = mainAddress?.PostalCode;
		contact.City = mainAddress?.City;
		contact.Country = mainAddress?.Country;

		using var connection = _database.Open();
		using var transaction = connection.BeginTransaction();
		// A single timestamp serves the row's created_at and updated_at, any company created on
		// the way, and the in-memory fields set after the commit.
		var now = DateTimeOffset.Now;

		// The organisations linked to the contact, by name.
		var names = contact.CompanyNames
			.Where(n => !string.IsNullOrWhiteSpace(n))
			.Select(n => n.Trim())
			.Distinct(StringComparer.CurrentCultureIgnoreCase)
			.ToList();
		if (names.Count == 0 && !string.IsNullOrWhiteSpace(contact.Company))
		{
			names.Add(contact.Company.Trim());
		}

		// An organisation linked by its name is matched by its name, creating
		// it if needed: the edit window talks names, the store talks ids.
		var companyIds = new List<long>();
		// Companies are looked up or created inside the same transaction, so a rollback also
		// removes any company created here; ids are kept once each, in the order first met.
		foreach (var name in names)
		{
			var companyId = EnsureCompany(connection, transaction, name, now);
			if (!companyIds.Contains(companyId))
			{
				companyIds.Add(companyId);
			}
		}
		// The first resolved company is the main one: it feeds company_id, the flat company column
		// and position 0 of the links.
		contact.CompanyId = companyIds.Count > 0 ? companyIds[0] : null;
		contact.Company = names.Count > 0 ? names[0] : null;
		contact.CompanyNames = names;

		using var command = connection.CreateCommand();
		command.Transaction = transaction;
		// The INSERT batch returns the new rowid from last_insert_rowid(); the UPDATE batch
		// returns $id itself, which ExecuteScalar reads either way. created_by is set only on
		// insert, and only updated_by changes on update.
		if (contact.Id == 0)
		{
			command.CommandText =
				"INSERT INTO contacts (name, number, number_key, company, case_name, hourly_rate, address, postal_code, city, country, annotation, created_at, updated_at, email, source, external_id,\n" +
				"                                            first_name, last_name, job_title, company_id, relation_type, consent, consent_at, address2, linkedin, website, language, photo_path, created_by, updated_by)\n" +
				"                      VALUES ($name, $number, $key, $company, $case, $rate, $address, $postal, $city, $country, $annotation, $now, $now, $email, $source, $external,\n" +
				"                              $first, $last, $job, $companyId, $relation, $consent, $consentAt, $address2, $linkedin, $website, $language, $photo, $user, $user);\n" +
				"                      SELECT last_insert_rowid();";
		}
		else
		{
			command.CommandText =
				"UPDATE contacts SET name = $name, number = $number, number_key = $key, company = $company, case_name = $case, hourly_rate = $rate,\n" +
				"                      address = $address, postal_code = $postal, city = $city, country = $country, annotation = $annotation, updated_at = $now,\n" +
				"                      email = $email, source = $source, external_id = $external, first_name = $first, last_name = $last, job_title = $job, company_id = $companyId,\n" +
				"                      relation_type = $relation, consent = $consent, consent_at = $consentAt, address2 = $address2, linkedin = $linkedin, website = $website,\n" +
				"                      language = $language, photo_path = $photo, updated_by = $user WHERE id = $id;\n" +
				"                      SELECT $id;";
			command.Parameters.AddWithValue("$id", contact.Id);
		}
		command.Parameters.AddWithValue("$name", contact.Name);
		command.Parameters.AddWithValue("$number", contact.Number);
		// number_key is the key UpsertExternal compares when it looks for a contact that already
		// holds an imported number.
		command.Parameters.AddWithValue("$key", PhoneNumberFormatter.ToKey(contact.Number));
		command.Parameters.AddWithValue("$company", Text(contact.Company));
		command.Parameters.AddWithValue("$case", Text(contact.CaseName));
		command.Parameters.AddWithValue("$rate", contact.HourlyRate is null ? DBNull.Value : contact.HourlyRate.Value);
		command.Parameters.AddWithValue("$address", Text(contact.Address));
		command.Parameters.AddWithValue("$postal", Text(contact.PostalCode));
		command.Parameters.AddWithValue("$city", Text(contact.City));
		command.Parameters.AddWithValue("$country", Text(contact.Country));
		command.Parameters.AddWithValue("$annotation", Text(contact.Annotation));
		command.Parameters.AddWithValue("$email", Text(contact.Email));
		command.Parameters.AddWithValue("$source", Text(contact.Source));
		command.Parameters.AddWithValue("$external", Text(contact.ExternalId));
		command.Parameters.AddWithValue("$first", Text(contact.FirstName));
		command.Parameters.AddWithValue("$last", Text(contact.LastName));
		command.Parameters.AddWithValue("$job", Text(contact.JobTitle));
		command.Parameters.AddWithValue("$companyId", contact.CompanyId is null ? DBNull.Value : contact.CompanyId.Value);
		command.Parameters.AddWithValue("$relation", Text(contact.RelationType));
		command.Parameters.AddWithValue("$consent", Text(contact.Consent));
		// consent_at is written only when both ConsentAt and Consent are non-null, in the
		// round-trip "o" format that ReadDate parses back.
		command.Parameters.AddWithValue("$consentAt", contact.ConsentAt is null || contact.Consent is null ? DBNull.Value : contact.ConsentAt.Value.ToString("o"));
		command.Parameters.AddWithValue("$address2", Text(contact.Address2));
		command.Parameters.AddWithValue("$linkedin", Text(contact.LinkedIn));
		command.Parameters.AddWithValue("$website", Text(contact.Website));
		command.Parameters.AddWithValue("$language", Text(contact.Language));
		command.Parameters.AddWithValue("$photo", Text(contact.PhotoPath));
		command.Parameters.AddWithValue("$now", now.ToString("o"));
		command.Parameters.AddWithValue("$user", CurrentUser);
		var id = Convert.ToInt64(command.ExecuteScalar() ?? 0L);

		// All lists are written under the id just returned, so a new contact's children use its
		// fresh rowid.
		WriteChildren(connection, transaction, id, contact.Numbers, contact.Emails);
		AddressStore.Write(connection, transaction, "contact", id,
			contact.Addresses);
		LinkStore.Write(connection, transaction, "contact", id,
			contact.Links);

		// Rewritten after the children, like the other lists: `Save` is an upsert.
		using (var linkCommand = connection.CreateCommand())
		{
			linkCommand.Transaction = transaction;
			linkCommand.CommandText = "DELETE FROM contact_companies WHERE contact_id = $id;";
			linkCommand.Parameters.AddWithValue("$id", id);
			linkCommand.ExecuteNonQuery();
			linkCommand.CommandText =
				"INSERT INTO contact_companies (contact_id, company_id, position) VALUES ($id, $company, $position);";
			var companyParameter = linkCommand.Parameters.Add("$company", SqliteType.Integer);
			var positionParameter = linkCommand.Parameters.Add("$position", SqliteType.Integer);
			for (var i = 0; i < companyIds.Count; i++)
			{
				companyParameter.Value = companyIds[i];
				positionParameter.Value = i;
				linkCommand.ExecuteNonQuery();
			}
		}

		// The in-memory id and audit fields change only after the commit succeeds; CreatedAt and
		// CreatedBy keep the values they already have.
		transaction.Commit();
		contact.Id = id;
		contact.CreatedAt ??= now;
		contact.CreatedBy ??= CurrentUser;
		contact.UpdatedAt = now;
		contact.UpdatedBy = CurrentUser;
		return id;
	}

	/// <summary>
	/// Removes all number and e-mail rows of the contact, then inserts the lists again with
	/// positions 0..n-1 in list order. Each insert command is built once and only its parameter
	/// values change per row. The key is computed from the untrimmed number, while the stored
	/// number is trimmed.
	/// </summary>
	private static void WriteChildren(SqliteConnection connection, SqliteTransaction? transaction, long contactId, List<ContactNumber> numbers, List<ContactEmail> emails)
	{
		using (var delete = connection.CreateCommand())
		{
			delete.Transaction = transaction;
			delete.CommandText = "DELETE FROM contact_numbers WHERE contact_id = $id; DELETE FROM contact_emails WHERE contact_id = $id;";
			delete.Parameters.AddWithValue("$id", contactId);
			delete.ExecuteNonQuery();
		}

		using (var insert = connection.CreateCommand())
		{
			insert.Transaction = transaction;
			insert.CommandText =
				"INSERT INTO contact_numbers (contact_id, label, number, number_key, position) VALUES ($id, $label, $number, $key, $position);";
			insert.Parameters.AddWithValue("$id", contactId);
			var label = insert.Parameters.Add("$label", SqliteType.Text);
			var number = insert.Parameters.Add("$number", SqliteType.Text);
			var key = insert.Parameters.Add("$key", SqliteType.Text);
			var position = insert.Parameters.Add("$position", SqliteType.Integer);
			for (var i = 0; i < numbers.Count; i++)
			{
				label.Value = numbers[i].Label;
				number.Value = numbers[i].Number.Trim();
				key.Value = PhoneNumberFormatter.ToKey(numbers[i].Number);
				position.Value = i;
				insert.ExecuteNonQuery();
			}
		}

		using (var insertEmail = connection.CreateCommand())
		{
			insertEmail.Transaction = transaction;
			insertEmail.CommandText =
				"INSERT INTO contact_emails (contact_id, label, email, position) VALUES ($id, $label, $email, $position);";
			insertEmail.Parameters.AddWithValue("$id", contactId);
			var emailLabel = insertEmail.Parameters.Add("$label", SqliteType.Text);
			var email = insertEmail.Parameters.Add("$email", SqliteType.Text);
			var emailPosition = insertEmail.Parameters.Add("$position", SqliteType.Integer);
			for (var i = 0; i < emails.Count; i++)
			{
				emailLabel.Value = emails[i].Label;
				email.Value = emails[i].Email.Trim();
				emailPosition.Value = i;
				insertEmail.ExecuteNonQuery();
			}
		}
	}

	/// <summary>
	/// The id of the organisation with this exact name, creating it when absent.
	/// Exact and case-insensitive: an explicit entry never folds the company
	/// onto another one the way the heuristics do.
	/// </summary>
	private static long EnsureCompany(SqliteConnection connection, SqliteTransaction transaction, string name, DateTimeOffset now)
	{
		using (var find = connection.CreateCommand())
		{
			find.Transaction = transaction;
			find.CommandText =
				"SELECT id FROM companies WHERE lower(trim(name)) = lower($name) ORDER BY id LIMIT 1;";
			// Both sides are trimmed and lower-cased, so " acme " matches a stored "ACME"; when
			// several rows match, the lowest id wins.
			find.Parameters.AddWithValue("$name", name.Trim());
			// ExecuteScalar gives null when no row matches, and the type pattern then falls
			// through to the insert.
			if (find.ExecuteScalar() is long existing)
			{
				return existing;
			}
		}

		using var insert = connection.CreateCommand();
		insert.Transaction = transaction;
		// A company created here has only its name and audit columns; every other field stays
		// empty until edited.
		insert.CommandText =
			"INSERT INTO companies (name, created_at, updated_at, created_by, updated_by) VALUES ($name, $now, $now, $user, $user); SELECT last_insert_rowid();";
		insert.Parameters.AddWithValue("$name", name.Trim());
		insert.Parameters.AddWithValue("$now", now.ToString("o"));
		insert.Parameters.AddWithValue("$user", CurrentUser);
		return Convert.ToInt64(insert.ExecuteScalar() ?? 0L);
	}

	/// <summary>
	/// A blank path clears photo_path to NULL through Text; no other column changes, not even
	/// updated_at.
	/// </summary>
	public void SetPhoto(long id, string? photoPath)
	{
		using var connection = _database.Open();
		using var command = connection.CreateCommand();
		command.CommandText = "UPDATE contacts SET photo_path = $photo WHERE id = $id;";
		command.Parameters.AddWithValue("$photo", Text(photoPath));
		command.Parameters.AddWithValue("$id", id);
		command.ExecuteNonQuery();
	}

	/// <summary>
	/// Maps null, empty or whitespace to DBNull and trims anything else: "  Acme " becomes "Acme",
	/// "  " becomes DBNull. UpsertExternal reads the result with "as string", so a blank value
	/// becomes null there.
	/// </summary>
	private static object Text(string? value) =>
		string.IsNullOrWhiteSpace(value) ? DBNull.Value : value.Trim();

	private static string? Str(SqliteDataReader reader, int index) =>
		reader.IsDBNull(index) ? null : reader.GetString(index);

	/// <summary>
	/// An unparsable date gives null instead of throwing; RoundtripKind keeps the offset that the
	/// "o" format writes.
	/// </summary>
	private static DateTimeOffset? ReadDate(SqliteDataReader reader, int index) =>
		reader.IsDBNull(index) ? null : DateTimeOffset.TryParse(reader.GetString(index), null, DateTimeStyles.RoundtripKind, out var value) ? value : null;

	public void SetFavorite(long id, bool favorite)
	{
		using var connection = _database.Open();
		using var command = connection.CreateCommand();
		command.CommandText = "UPDATE contacts SET favorite = $favorite WHERE id = $id;";
		command.Parameters.AddWithValue("$favorite", favorite ? 1 : 0);
		command.Parameters.AddWithValue("$id", id);
		command.ExecuteNonQuery();
	}

	/// <summary>
	/// Full sync of one source: every listed person is upserted, then every contact of that source
	/// whose external id is absent from the snapshot is deleted, then the derived rows are rebuilt.
	/// It returns the count from UpsertExternal.
	/// </summary>
	public int ReplaceExternal(string source, IEnumerable<ExternalContact> contacts)
	{
		// Snapshot computed before any database work, so a Graph / Google failure
		// leaves the address book untouched.
		var snapshot = contacts.ToList();
		using var connection = _database.Open();
		using var transaction = connection.BeginTransaction();
		var imported = UpsertExternal(connection, transaction, source, snapshot);
		// These keys must match the external ids that UpsertExternal writes, or kept contacts
		// would be deleted here.
		var keep = new HashSet<string>(snapshot.Select(ExternalKey), StringComparer.Ordinal);
		RemoveExternalExcept(connection, transaction, source, null, keep);
		SyncDerived(connection, transaction, source);
		transaction.Commit();
		return imported;
	}

	/// <summary>Incremental sync: applies changes, removals and deletions in one transaction.</summary>
	public int ApplyExternal(string source, IEnumerable<ExternalContact> upserts, IEnumerable<string> touchedPersons, IEnumerable<string> deletedPersons)
	{
		// Upserts run first so that the keep set covers them. A touched person loses only those of
		// their rows that are absent from this batch. A deleted person loses all rows, since the
		// empty set keeps nothing. Distinct avoids running a scan twice for the same person.
		var updates = upserts.ToList();
		using var connection = _database.Open();
		using var transaction = connection.BeginTransaction();
		var imported = UpsertExternal(connection, transaction, source, updates);
		var keep = new HashSet<string>(updates.Select(ExternalKey), StringComparer.Ordinal);
		foreach (var person in touchedPersons.Distinct())
		{
			RemoveExternalExcept(connection, transaction, source, person, keep);
		}
		foreach (var person in deletedPersons.Distinct())
		{
			RemoveExternalExcept(connection, transaction, source, person, new HashSet<string>());
		}
		SyncDerived(connection, transaction, source);
		transaction.Commit();
		return imported;
	}

	/// <summary>
	/// Same "PersonId|key" shape as the externalId built in UpsertExternal and as the "person|"
	/// prefix tested in RemoveExternalExcept.
	/// </summary>
	private static string ExternalKey(ExternalContact contact) =>
		contact.PersonId + "|" + PhoneNumberFormatter.ToKey(contact.Number);

	/// <summary>
	/// The label is written as created_by and updated_by for imported rows; any other source is
	/// used as it stands.
	/// </summary>
	private static string SourceLabel(string source) => source switch
	{
		"google" => "Google",
		"microsoft" => "Microsoft 365",
		_ => source
	};

	/// <summary>
	/// The rows stored alongside the external connection (numbers, e-mails and
	/// companies) are recomputed from the external one after each import, so
	/// they never drift apart.
	/// </summary>
	private static void SyncDerived(SqliteConnection connection, SqliteTransaction transaction, string source)
	{
		// The whole script is one command; ExecuteNonQuery runs its statements one after another.
		using var command = connection.CreateCommand();
		// Runs in the caller's transaction, so an import and its derived rows commit or roll back
		// together.
		command.Transaction = transaction;
		// The statements run in order and depend on it. Position 0 of numbers and e-mails is
		// realigned with the flat columns, and lists with no rows get one. Missing companies are
		// created before company_id is resolved, and company_id is resolved before the
		// contact_companies link is added; the link to a company the contact no longer names is
		// dropped before that. Rows at other positions are never touched.
		// min(trim(company)) picks one spelling per case-insensitive group, so "ACME" and "acme"
		// create a single company.
		command.CommandText =
			"""
			UPDATE contact_numbers SET number = (SELECT number FROM contacts WHERE contacts.id = contact_numbers.contact_id),
			                             number_key = (SELECT number_key FROM contacts WHERE contacts.id = contact_numbers.contact_id)
			  WHERE position = 0 AND contact_id IN (SELECT id FROM contacts WHERE source = $source)
			    AND number IS NOT (SELECT number FROM contacts WHERE contacts.id = contact_numbers.contact_id);
			  INSERT INTO contact_numbers (contact_id, label, number, number_key, position)
			    SELECT id, CASE WHEN number_key LIKE '06%' OR number_key LIKE '07%' THEN 'mobile' ELSE 'direct' END, number, number_key, 0
			    FROM contacts c WHERE source = $source AND trim(number) <> '' AND NOT EXISTS (SELECT 1 FROM contact_numbers n WHERE n.contact_id = c.id);
			  UPDATE contact_emails SET email = (SELECT email FROM contacts WHERE contacts.id = contact_emails.contact_id)
			  WHERE position = 0 AND contact_id IN (SELECT id FROM contacts WHERE source = $source AND email IS NOT NULL)
			    AND email IS NOT (SELECT email FROM contacts WHERE contacts.id = contact_emails.contact_id);
			  INSERT INTO contact_emails (contact_id, label, email, position)
			    SELECT id, 'pro', trim(email), 0 FROM contacts c WHERE source = $source AND email IS NOT NULL AND trim(email) <> ''
			    AND NOT EXISTS (SELECT 1 FROM contact_emails e WHERE e.contact_id = c.id);
			  INSERT INTO companies (name, created_at, updated_at, created_by, updated_by)
			    SELECT min(trim(company)), $now, $now, $user, $user FROM contacts c WHERE source = $source AND company IS NOT NULL AND trim(company) <> ''
			    AND NOT EXISTS (SELECT 1 FROM companies k WHERE lower(trim(k.name)) = lower(trim(c.company))) GROUP BY lower(trim(company));
			  DELETE FROM contact_companies WHERE EXISTS (SELECT 1 FROM contacts c WHERE c.id = contact_companies.contact_id AND c.source = $source
			    AND c.company_id = contact_companies.company_id
			    AND (c.company IS NULL OR trim(c.company) = '' OR c.company_id NOT IN (SELECT id FROM companies WHERE lower(trim(companies.name)) = lower(trim(c.company)))));
			  UPDATE contacts SET company_id = (SELECT id FROM companies WHERE lower(trim(companies.name)) = lower(trim(contacts.company)) ORDER BY id LIMIT 1)
			  WHERE source = $source AND company IS NOT NULL AND trim(company) <> ''
			    AND (company_id IS NULL OR company_id NOT IN (SELECT id FROM companies WHERE lower(trim(companies.name)) = lower(trim(contacts.company))));
			  UPDATE contacts SET company_id = NULL WHERE source = $source AND (company IS NULL OR trim(company) = '') AND company_id IS NOT NULL;
			  INSERT INTO contact_companies (contact_id, company_id, position)
			    SELECT id, company_id, 0 FROM contacts c WHERE source = $source AND company_id IS NOT NULL
			    AND NOT EXISTS (SELECT 1 FROM contact_companies l WHERE l.contact_id = c.id AND l.company_id = c.company_id);
			""";
		// In the script, a new position-0 number is labelled "mobile" when its key starts with 06
		// or 07, else "direct", and a new e-mail is labelled "pro". A contact whose email column
		// is NULL keeps its position-0 e-mail row unchanged. The IS NOT comparisons skip rows that
		// already match, NULLs included.
		command.Parameters.AddWithValue("$source", source);
		command.Parameters.AddWithValue("$now", DateTimeOffset.Now.ToString("o"));
		command.Parameters.AddWithValue("$user", SourceLabel(source));
		command.ExecuteNonQuery();
	}

	/// <summary>Removes the source's contacts (for one owner or all) except the ids in the keep set.</summary>
	private static void RemoveExternalExcept(SqliteConnection connection, SqliteTransaction transaction, string source, string? person, HashSet<string> keep)
	{
		// Reads every contact of the source and filters in memory. Example: person "p1" with keep
		// {"p1|0612"} keeps "p1|0612", deletes "p1|0145", and leaves "p10|0612" alone because the
		// prefix ends with "|". With no person, every row of the source whose id is not kept is
		// deleted, a NULL external id included.
		var doomed = new List<long>();
		using (var select = connection.CreateCommand())
		{
			select.Transaction = transaction;
			select.CommandText = "SELECT id, external_id FROM contacts WHERE source = $source;";
			select.Parameters.AddWithValue("$source", source);
			using var reader = select.ExecuteReader();
			while (reader.Read())
			{
				var external = reader.IsDBNull(1) ? "" : reader.GetString(1);
				if ((person is null || external.StartsWith(person + "|", StringComparison.Ordinal)) && !keep.Contains(external))
				{
					doomed.Add(reader.GetInt64(0));
				}
			}
		}

		// Nothing matched, so no delete command is built.
		if (doomed.Count == 0)
		{
			return;
		}

		using var delete = connection.CreateCommand();
		delete.Transaction = transaction;
		// Child rows go before the contact row; one execution per id reuses the same command and
		// only rebinds $id.
		delete.CommandText = "DELETE FROM contact_numbers WHERE contact_id = $id; DELETE FROM contact_emails WHERE contact_id = $id; DELETE FROM contact_companies WHERE contact_id = $id; DELETE FROM contacts WHERE id = $id;";
		var parameter = delete.Parameters.Add("$id", SqliteType.Integer);
		foreach (var id in doomed)
		{
			parameter.Value = id;
			delete.ExecuteNonQuery();
		}
	}

	/// <summary>
	/// Removes the numbers, e-mails and contacts of that source and returns the count that
	/// ExecuteNonQuery reports for the batch.
	/// </summary>
	public int DeleteExternal(string source)
	{
		using var connection = _database.Open();
		using var command = connection.CreateCommand();
		command.CommandText =
			"DELETE FROM contact_numbers WHERE contact_id IN (SELECT id FROM contacts WHERE source = $source);\n" +
			"                  DELETE FROM contact_emails WHERE contact_id IN (SELECT id FROM contacts WHERE source = $source);\n" +
			"                  DELETE FROM contacts WHERE source = $source;";
		command.Parameters.AddWithValue("$source", source);
		return command.ExecuteNonQuery();
	}

	/// <summary>
	/// The rows stay as local contacts and keep their external_id, which is what UpsertExternal's
	/// claim step matches on later.
	/// </summary>
	public int DetachExternal(string source)
	{
		using var connection = _database.Open();
		using var command = connection.CreateCommand();
		command.CommandText = "UPDATE contacts SET source = NULL WHERE source = $source;";
		command.Parameters.AddWithValue("$source", source);
		return command.ExecuteNonQuery();
	}

	/// <summary>
	/// Five commands share one set of parameter names and are rebound for each person, in this
	/// order: update a row that changed, check that the row exists, reclaim a detached row, check
	/// for a number clash, insert. The count covers persons found, reclaimed or inserted, unchanged
	/// ones included; persons with a short key or a clashing number are not counted.
	/// </summary>
	private static int UpsertExternal(SqliteConnection connection, SqliteTransaction transaction, string source, IEnumerable<ExternalContact> contacts)
	{
		var now = DateTimeOffset.Now.ToString("o");
		var author = SourceLabel(source);
		using var update = connection.CreateCommand();
		update.Transaction = transaction;
		// The null-safe IS NOT comparisons make the update write only when a field differs, so
		// updated_at stays the same for an unchanged contact.
		update.CommandText =
			"UPDATE contacts SET name = $name, first_name = $first, last_name = $last, number = $number, number_key = $key, company = $company, email = $email, updated_at = $now, updated_by = $user\n" +
			"                  WHERE source = $source AND external_id = $external\n" +
			"                    AND (name IS NOT $name OR number IS NOT $number OR company IS NOT $company OR email IS NOT $email OR first_name IS NOT $first OR last_name IS NOT $last);";
		using var exists = connection.CreateCommand();
		exists.Transaction = transaction;
		exists.CommandText = "SELECT COUNT(*) FROM contacts WHERE source = $source AND external_id = $external;";
		// A contact detached from the provider keeps its identifier in
		// external_id: it is reclaimed rather than duplicated at the next import.
		using var claim = connection.CreateCommand();
		claim.Transaction = transaction;
		claim.CommandText =
			"UPDATE contacts SET source = $source, name = $name, first_name = $first, last_name = $last, number = $number, number_key = $key, company = $company, email = $email, updated_at = $now, updated_by = $user\n" +
			"                  WHERE external_id = $external AND source IS NULL;";
		using var conflict = connection.CreateCommand();
		conflict.Transaction = transaction;
		// Counts contacts of every source, local ones included, that already hold this number key.
		conflict.CommandText = "SELECT COUNT(*) FROM contacts WHERE number_key = $key;";
		using var insert = connection.CreateCommand();
		insert.Transaction = transaction;
		insert.CommandText =
			"INSERT INTO contacts (name, first_name, last_name, number, number_key, company, email, source, external_id, created_at, updated_at, created_by, updated_by)\n" +
			"                  VALUES ($name, $first, $last, $number, $key, $company, $email, $source, $external, $now, $now, $user, $user);";
		// Every command receives every parameter, so the loop below can set the values the same
		// way for all five.
		foreach (var command in new[] { update, exists, claim, conflict, insert })
		{
			command.Parameters.AddWithValue("$source", source);
			command.Parameters.AddWithValue("$now", now);
			command.Parameters.AddWithValue("$user", author);
			command.Parameters.Add("$name", SqliteType.Text);
			command.Parameters.Add("$first", SqliteType.Text);
			command.Parameters.Add("$last", SqliteType.Text);
			command.Parameters.Add("$number", SqliteType.Text);
			command.Parameters.Add("$key", SqliteType.Text);
			command.Parameters.Add("$company", SqliteType.Text);
			command.Parameters.Add("$email", SqliteType.Text);
			command.Parameters.Add("$external", SqliteType.Text);
		}

		var imported = 0;
		foreach (var person in contacts)
		{
			var key = PhoneNumberFormatter.ToKey(person.Number);
			// A number whose key has fewer than three characters is skipped before any command
			// runs, and is not counted.
			if (key.Length < 3)
			{
				continue;
			}
			// The structured name is kept for later personalisation; one given by
			// the provider wins over a splitting of the display name.
			var first = Text(person.FirstName) as string;
			var last = Text(person.LastName) as string;
			// Example: "Alpha Beta Gamma" splits into first "Alpha" and last "Beta Gamma"; a name
			// with no space, such as "Alpha", gives first null and last "Alpha".
			if (first is null && last is null)
			{
				var name = person.Name.Trim();
				var space = name.IndexOf(' ');
				first = space > 0 ? name[..space] : null;
				last = space > 0 ? name[(space + 1)..].Trim() : name;
			}
			// A person may keep several numbers: the external id distinguishes them.
			var externalId = person.PersonId + "|" + key;
			foreach (var command in new[] { update, exists, claim, conflict, insert })
			{
				command.Parameters["$name"].Value = person.Name;
				command.Parameters["$first"].Value = Text(first);
				command.Parameters["$last"].Value = Text(last);
				command.Parameters["$number"].Value = person.Number;
				command.Parameters["$key"].Value = key;
				command.Parameters["$company"].Value = Text(person.Company);
				command.Parameters["$email"].Value = Text(person.Email);
				command.Parameters["$external"].Value = externalId;
			}

			update.ExecuteNonQuery();
			// The UPDATE reports 0 both when the contact did not change (common
			// case) and when it does not exist yet: existence is checked apart.
			if (Convert.ToInt64(exists.ExecuteScalar() ?? 0L) > 0)
			{
				imported++;
				continue;
			}

			// Only a row with the same external id and no source can be reclaimed; the update sets
			// the source back and refreshes its fields.
			if (claim.ExecuteNonQuery() > 0)
			{
				imported++;
				continue;
			}

			// When any contact already holds this number key, the person is skipped rather than
			// creating a second contact for the same number.
			var duplicated = Convert.ToInt64(conflict.ExecuteScalar() ?? 0L) > 0;
			if (!duplicated)
			{
				insert.ExecuteNonQuery();
				imported++;
			}
		}

		return imported;
	}

	/// <summary>
	/// Removes the contact's numbers, e-mails, structured addresses, web links and company links
	/// before the row itself; the companies stay.
	/// </summary>
	public void Delete(long id)
	{
		using var connection = _database.Open();
		using var command = connection.CreateCommand();
		command.CommandText =
			"DELETE FROM contact_numbers WHERE contact_id = $id; DELETE FROM contact_emails WHERE contact_id = $id; " +
			"DELETE FROM addresses WHERE owner_type = 'contact' AND owner_id = $id; " +
			"DELETE FROM links WHERE owner_type = 'contact' AND owner_id = $id; " +
			"DELETE FROM contact_companies WHERE contact_id = $id; " +
			"DELETE FROM contacts WHERE id = $id;";
		command.Parameters.AddWithValue("$id", id);
		command.ExecuteNonQuery();
	}
}
