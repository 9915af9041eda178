/*
 * Holds one schema migration as its version number, name and SQL script.
 */
namespace IxleVel.LocalStore.Migrations;

internal sealed record Migration(int Version, string Name, string Sql);
