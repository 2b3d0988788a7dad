using System;
using System.IO;

namespace vEdition.Core.Tests;

/// <summary>
/// Points an environment variable at a fresh temp folder until disposed.
/// </summary>
public sealed class EnvironmentScope : IDisposable
{
    private readonly string _name;
    private readonly string? _oldValue;

    public EnvironmentScope(string name)
    {
        _name = name;
        _oldValue = Environment.GetEnvironmentVariable(name);
        Folder = Directory.CreateTempSubdirectory("vedition-test-").FullName;
        Environment.SetEnvironmentVariable(name, Folder);
    }

    public string Folder { get; }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable(_name, _oldValue);
        Directory.Delete(Folder, true);
    }
}
