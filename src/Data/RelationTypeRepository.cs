namespace TelephoneSip.Data;

/// <summary>Bibliothèque des types de relation (ouvriers, jeunes, administratif…), avec leur couleur de bandeau.</summary>
public sealed class RelationTypeRepository(Database database)
{
    /// <summary>Toutes les options, dans l'ordre choisi à l'édition.</summary>
    public List<RelationType> GetAll()
    {
        var types = new List<RelationType>();
        using var connection = database.Open();
        using var command = connection.CreateCommand();
        // The id breaks ties between equal positions.
        command.CommandText = "SELECT id, name, color, position FROM relation_types ORDER BY position, id;";
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            types.Add(new RelationType
            {
                Id = reader.GetInt64(0),
                Name = reader.GetString(1),
                Color = reader.IsDBNull(2) ? null : reader.GetString(2),
                Position = reader.GetInt32(3),
            });
        }
        return types;
    }

    /// <summary>Remplace la bibliothèque. Le renommage d'une option est répercuté sur les contacts qui l'utilisent.</summary>
    public void SaveAll(IReadOnlyList<RelationType> types)
    {
        using var connection = database.Open();
        using var transaction = connection.BeginTransaction();
        var kept = new List<long>();
        using (var snapshot = connection.CreateCommand())
        {
            snapshot.Transaction = transaction;
            snapshot.CommandText = "CREATE TEMP TABLE old_relation_types AS SELECT id, name FROM relation_types;";
            snapshot.ExecuteNonQuery();
        }
        // Positions count only saved rows, so they stay contiguous: names "A", "", "B" get
        // positions 0 and 1.
        var position = 0;
        foreach (var type in types)
        {
            var name = type.Name.Trim();
            // A blank name is skipped; an existing row renamed to blank is left out of kept and so
            // gets deleted below.
            if (name.Length == 0)
            {
                continue;
            }
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            // For an existing id, contacts are updated after the loop, from the names saved before
            // it.
            if (type.Id == 0)
            {
                command.CommandText = "INSERT INTO relation_types (name, color, position) VALUES ($name, $color, $position); SELECT last_insert_rowid();";
            }
            else
            {
                // Renommer : les contacts portant l'ancien nom suivent l'option.
                command.CommandText = "UPDATE relation_types SET name = $name, color = $color, position = $position WHERE id = $id;\n                          SELECT $id;";
                command.Parameters.AddWithValue("$id", type.Id);
            }
            command.Parameters.AddWithValue("$name", name);
            command.Parameters.AddWithValue("$color", string.IsNullOrWhiteSpace(type.Color) ? DBNull.Value : type.Color.Trim());
            command.Parameters.AddWithValue("$position", position++);
            var id = Convert.ToInt64(command.ExecuteScalar() ?? 0L);
            // The id is written back so that a later save of the same list updates instead of
            // inserting.
            type.Id = id;
            kept.Add(id);
        }
        // One statement maps every old name at once, so names swapped in one save stay apart.
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = "UPDATE contacts SET relation_type = (SELECT n.name FROM old_relation_types o JOIN relation_types n ON n.id = o.id WHERE o.name = contacts.relation_type AND n.name IS NOT o.name LIMIT 1) WHERE relation_type IN (SELECT o.name FROM old_relation_types o JOIN relation_types n ON n.id = o.id WHERE n.name IS NOT o.name); DROP TABLE old_relation_types;";
            command.ExecuteNonQuery();
        }
        // Supprimer : les contacts qui portaient ces options perdent leur type.
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // "-1" keeps NOT IN () valid when nothing is kept, so every type is deleted. The ids
            // are longs, so the joined text holds only digits and commas.
            var keep = kept.Count == 0 ? "-1" : string.Join(",", kept);
            // Contacts are cleared first, while the names to delete can still be read from
            // relation_types.
            command.CommandText = "UPDATE contacts SET relation_type = NULL WHERE relation_type IN (SELECT name FROM relation_types WHERE id NOT IN (" + keep + "));" + "DELETE FROM relation_types WHERE id NOT IN (" + keep + ");";
            command.ExecuteNonQuery();
        }
        transaction.Commit();
    }
}
