using System.Runtime.CompilerServices;

namespace CaldeVio.Tests;

/// <summary>Points the program's per-user folder at a fresh temporary folder for the whole test run.</summary>
internal static class TestAppFolder
{
    [ModuleInitializer]
    internal static void Use() => SettingsStore.AppFolder = Directory.CreateTempSubdirectory("caldevio-tests-").FullName;
}
