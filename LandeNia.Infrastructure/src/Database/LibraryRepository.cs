/*
 * Returns the first library row, or inserts one named "Default Library" when the table is empty,
 * giving it matching created and updated timestamps.
 */
using LandeNia.Core.Interfaces;
using LandeNia.Core.Models;

namespace LandeNia.Infrastructure.Database;

public sealed class LibraryRepository : ILibraryRepository
{
    private const string DefaultName = "Default Library";
    private readonly ISqliteConnectionFactory _factory;

    public LibraryRepository(ISqliteConnectionFactory factory) => _factory = factory;

    public Task<Library> GetOrCreateDefaultAsync(CancellationToken ct = default)
    {
        using var connection = _factory.Create();

        using (var select = connection.CreateCommand())
        {
            // The lowest id wins, so this method never returns later rows.
            select.CommandText = "SELECT id, name, created_at, updated_at FROM libraries ORDER BY id LIMIT 1;";
            using var reader = select.ExecuteReader();
            if (reader.Read())
            {
                return Task.FromResult(new Library
                {
                    Id = DbValue.ReadLong(reader, 0),
                    Name = reader.GetString(1),
                    CreatedAt = DbValue.ReadDto(reader, 2).GetValueOrDefault(),
                    UpdatedAt = DbValue.ReadDto(reader, 3).GetValueOrDefault(),
                });
            }
        }

        // The same instant is stored as text for both columns and returned unchanged, so the
        // caller sees identical CreatedAt and UpdatedAt.
        var now = DateTimeOffset.Now;
        using var insert = connection.CreateCommand();
        insert.CommandText = "INSERT INTO libraries(name, created_at, updated_at) VALUES ($n, $c, $u); SELECT last_insert_rowid();";
        insert.Parameters.AddWithValue("$n", DefaultName);
        insert.Parameters.AddWithValue("$c", DbValue.Text(now));
        insert.Parameters.AddWithValue("$u", DbValue.Text(now));
        var id = Convert.ToInt64(insert.ExecuteScalar());

        return Task.FromResult(new Library { Id = id, Name = DefaultName, CreatedAt = now, UpdatedAt = now });
    }
}
