/*
 * Design constants of the compact editor theme. LegacyPubImportService.FlatteningAndReaders.cs opens
 * this class under the alias Palette but uses no member of it, so it is empty.
 */
namespace CaldeVio.Models;

public static class CompactDesignSystem
{
}
