// Stand-in for nopCommerce's record of loaded and installed plug-ins: plugin.json of each plug-in, installed versions in a JSON file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace Nop.Services.Plugins;

public partial class PluginsInfo
{
    protected static readonly JsonSerializerOptions _jsonOptions = new() { PropertyNameCaseInsensitive = true, WriteIndented = true };

    protected readonly string _installedPluginsFilePath;

    /// <param name="installedPluginsFilePath">File keeping the installed plug-ins and their versions</param>
    /// <param name="pluginAssemblies">Assemblies holding a plug-in class, each with plugin.json beside it</param>
    public PluginsInfo(string installedPluginsFilePath, IEnumerable<Assembly> pluginAssemblies)
    {
        _installedPluginsFilePath = installedPluginsFilePath;
        var installed = File.Exists(installedPluginsFilePath)
            ? JsonSerializer.Deserialize<List<PluginDescriptor>>(File.ReadAllText(installedPluginsFilePath), _jsonOptions)
            : new List<PluginDescriptor>();

        foreach (var assembly in pluginAssemblies)
        {
            var descriptorFile = Path.Combine(Path.GetDirectoryName(assembly.Location)!, "plugin.json");
            var descriptor = JsonSerializer.Deserialize<PluginDescriptor>(File.ReadAllText(descriptorFile), _jsonOptions);
            descriptor.PluginType = assembly.GetTypes().Single(type => typeof(IPlugin).IsAssignableFrom(type) && !type.IsAbstract);
            descriptor.InstalledVersion = installed.FirstOrDefault(plugin => plugin.SystemName == descriptor.SystemName)?.InstalledVersion;
            PluginDescriptors.Add(descriptor);
        }
    }

    public IList<PluginDescriptor> PluginDescriptors { get; } = new List<PluginDescriptor>();

    /// <summary>
    /// Marks a plug-in installed at a version (null: uninstalled) and saves the installed plug-ins
    /// </summary>
    public virtual void SetInstalled(PluginDescriptor descriptor, string version)
    {
        descriptor.InstalledVersion = version;
        var installed = PluginDescriptors.Where(plugin => plugin.Installed)
            .Select(plugin => new { plugin.SystemName, plugin.InstalledVersion });
        System.IO.Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_installedPluginsFilePath))!);
        File.WriteAllText(_installedPluginsFilePath, JsonSerializer.Serialize(installed, _jsonOptions));
    }
}
