/*
 * Installs and loads signed add-in modules, kept one per subfolder of a per-user local data
 * folder. Install checks a zip package, verifies the manifest signature and the DLL hash, writes
 * the three files to a staging folder, moves it into place and then calls Load. Load rebuilds the
 * module and action lists by verifying each subfolder again, creating its entry type and passing
 * it a ModuleContext whose RegisterAction appends to the shared action list. A folder that fails a
 * check is listed as inactive with the exception message, and the scan continues.
 */
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.Loader;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using SkolskaNaplata.Domain;
using SkolskaNaplata.Licensing;

namespace SkolskaNaplata.Modules;

/// <summary>
/// Sha256 is the uppercase hex hash of the module DLL, Machine must equal the local machine code,
/// and ExpiresAt must carry a zero offset.
/// </summary>
public sealed record ModuleManifest(string Id, string Name, string Version, string Assembly, string EntryType, string Sha256, string Machine, DateTimeOffset ExpiresAt, string MinimumCoreVersion);
public sealed record ModuleInfo(string Id, string Name, string Version, bool Active, string Status);
public sealed record ModuleAction(string Label, Action Execute);
/// <summary>
/// Gives a module the administration service and a way to add actions; RegisterAction wraps the
/// label and delegate in a ModuleAction and passes it to the delegate the runtime supplied.
/// </summary>
public sealed class ModuleContext
{
    private readonly Action<ModuleAction> _registerAction;
    public ModuleContext(AdministrationService service, Action<ModuleAction> registerAction)
    { _registerAction = registerAction; Service = service; }
    public AdministrationService Service { get; }
    public void RegisterAction(string label, Action execute) => _registerAction(new ModuleAction(label, execute));
}
public sealed class ModuleRuntime
{
    /// <summary>
    /// Load clears and refills both lists in place, so the Modules and Actions views always show
    /// the latest contents.
    /// </summary>
    private readonly List<ModuleAction> _actions = [];
    private readonly List<ModuleInfo> _modules = [];
    private AdministrationService administration;
    public ModuleRuntime(AdministrationService service) => administration = service;
    public IReadOnlyList<ModuleInfo> Modules => _modules;
    public IReadOnlyList<ModuleAction> Actions => _actions;
    public static string DirectoryPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "K900Sofware", "SkolskaNaplata", "Modules");
    public void Load()
    {
        _actions.Clear();
        _modules.Clear();
        Directory.CreateDirectory(DirectoryPath);
        // Folders are ordered by name so modules initialize, and register their actions, in a
        // stable order.
        foreach (var directory in Directory.EnumerateDirectories(DirectoryPath).OrderBy(Path.GetFileName))
        {
            try
            {
                var manifestPath = Path.Combine(directory, "manifest.json");
                var signaturePath = Path.Combine(directory, "signature.bin");
                var manifest = Verify(File.ReadAllBytes(manifestPath), File.ReadAllBytes(signaturePath));
                // The folder name must match the signed Id exactly, so a signed manifest copied
                // into another folder is rejected.
                if (!string.Equals(Path.GetFileName(directory), manifest.Id, StringComparison.Ordinal)) throw new InvalidOperationException("Folder modula ne odgovara identifikatoru.");
                var assemblyPath = Path.Combine(directory, manifest.Assembly);
                // Convert.ToHexString yields uppercase hex, the same form Verify requires for
                // Sha256, so a plain string comparison is enough.
                if (Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(assemblyPath))) != manifest.Sha256) throw new InvalidOperationException("Kontrolni zbir modula nije ispravan.");
                // Assemblies loaded into the default context cannot be unloaded while the process
                // runs.
                var loadContext = AssemblyLoadContext.Default;
                var assembly = loadContext.LoadFromAssemblyPath(assemblyPath);
                // With throwOnError true, GetType throws when the type is missing, so the ??
                // branch only covers a null return.
                var type = assembly.GetType(manifest.EntryType, true) ?? throw new InvalidOperationException("Ulazna tačka modula nije pronađena.");
                if (Activator.CreateInstance(type) is not IApplicationModule module) throw new InvalidOperationException("Modul ne podržava LANLERO interfejs.");
                // Passing _actions.Add lets the module add actions straight into the runtime list
                // during Initialize.
                module.Initialize(new ModuleContext(administration, _actions.Add));
                // This line is reached only when every check above passed. Any other exception
                // apart from the three fatal kinds records the folder as inactive.
                _modules.Add(new ModuleInfo(manifest.Id, manifest.Name, manifest.Version, true, "Aktivan"));
            }
            catch (Exception exc) when (exc is not OutOfMemoryException and not StackOverflowException and not AccessViolationException)
            { _modules.Add(new ModuleInfo(Path.GetFileName(directory), Path.GetFileName(directory), "-", false, "Neaktivan: " + exc.Message)); }
        }
    }
    public void Install(string packagePath)
    {
        // The extension is compared without regard to case, so ".K900MODULE" is accepted.
        if (!string.Equals(Path.GetExtension(packagePath), ".k900module", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Izaberite LANLERO modul sa nastavkom .k900module.");
        // The package file on disk is capped at 100 * 1024 * 1024 = 104,857,600 bytes.
        if (new FileInfo(packagePath).Length > 100 * 1024 * 1024) throw new InvalidOperationException("Paket modula je prevelik.");
        using var archive = ZipFile.OpenRead(packagePath);
        // The package must hold exactly three entries with these exact names. A prefixed name such
        // as "x/module.dll" fails because FullName is compared ordinally.
        if (archive.Entries.Count != 3 || archive.Entries.Any(e => !new[] { "manifest.json", "module.dll", "signature.bin" }.Contains(e.FullName, StringComparer.Ordinal))) throw new InvalidOperationException("Paket modula nema očekivani sadržaj.");
        // Per-entry limits are 32 KiB for the manifest, 128 bytes for the signature (Verify then
        // requires exactly 64) and 100 MiB for the DLL.
        var manifestBytes = Read(archive.GetEntry("manifest.json")!, 32 * 1024);
        var signature = Read(archive.GetEntry("signature.bin")!, 128);
        var assembly = Read(archive.GetEntry("module.dll")!, 100 * 1024 * 1024);
        var manifest = Verify(manifestBytes, signature);
        // The manifest must name module.dll because the folder written below always stores the DLL
        // under that name.
        if (manifest.Assembly != "module.dll" || Convert.ToHexString(SHA256.HashData(assembly)) != manifest.Sha256) throw new InvalidOperationException("Kontrolni zbir modula nije ispravan.");
        Directory.CreateDirectory(DirectoryPath);
        var target = Path.GetFullPath(Path.Combine(DirectoryPath, manifest.Id));
        // The Id regex already excludes path separators; this prefix check also confirms the
        // resolved target lies inside the modules folder.
        if (!target.StartsWith(Path.GetFullPath(DirectoryPath) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Neispravan identifikator modula.");
        // The staging folder sits beside the target, so Directory.Move stays on the same volume;
        // the random suffix avoids clashing with a leftover staging folder.
        var staging = target + ".new-" + Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(staging);
        try
        {
            File.WriteAllBytes(Path.Combine(staging, "manifest.json"), manifestBytes);
            File.WriteAllBytes(Path.Combine(staging, "signature.bin"), signature);
            File.WriteAllBytes(Path.Combine(staging, "module.dll"), assembly);
            // This is checked after staging is written. If the target already exists, finally
            // removes the staging folder and the installed module is left unchanged.
            if (Directory.Exists(target)) throw new InvalidOperationException("Modul je već instaliran. Za ažuriranje modula zatvorite aplikaciju i primenite LANLERO paket za nadogradnju.");
            Directory.Move(staging, target);
        }
        finally { if (Directory.Exists(staging)) Directory.Delete(staging, true); }
        // Reloading makes the new module appear in Modules and register its actions; it also runs
        // Initialize again for every installed module.
        Load();
    }
    /// <summary>
    /// Checks the signature before parsing, so unsigned JSON never reaches the deserializer, then
    /// validates the fields, machine binding and expiry; Install and Load both use it.
    /// </summary>
    private static ModuleManifest Verify(byte[] manifestBytes, byte[] signature)
    {
        // IEEE P1363 format is r and s concatenated at fixed width, and 64 bytes is the only
        // length accepted here.
        if (signature.Length != 64) throw new InvalidOperationException("Potpis modula nije ispravan.");
        using var resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("SkolskaNaplata.Licensing.issuer-public.pem") ?? throw new InvalidOperationException("Nedostaje LANLERO javni ključ.");
        using var reader = new StreamReader(resource);
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportFromPem(reader.ReadToEnd().AsSpan());
        if (!ecdsa.VerifyData(manifestBytes, signature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation)) throw new InvalidOperationException("Modul nije potpisao LANLERO Software.");
        var manifest = JsonSerializer.Deserialize<ModuleManifest>(manifestBytes) ?? throw new InvalidOperationException("Manifest modula nije ispravan.");
        // For example, Id "ab" (2 characters) fails and "a-b" passes. MinimumCoreVersion "2.0"
        // fails when the running assembly is older, such as 1.5.0.0.
        if (!Regex.IsMatch(manifest.Id ?? "", "^[a-z][a-z0-9-]{2,39}$") || string.IsNullOrWhiteSpace(manifest.Name) || manifest.Name.Length > 100 || !Version.TryParse(manifest.Version, out var moduleVersion) || !Regex.IsMatch(manifest.Sha256 ?? "", "^[A-F0-9]{64}$") || manifest.EntryType.Length > 200 || !Version.TryParse(manifest.MinimumCoreVersion, out var minimumCoreVersion) || minimumCoreVersion > typeof(ModuleRuntime).Assembly.GetName().Version) throw new InvalidOperationException("Manifest modula sadrži nepodržane podatke.");
        if (!string.Equals(manifest.Machine, LicenseRuntime.MachineCode(), StringComparison.Ordinal)) throw new InvalidOperationException("Modul je izdat za drugi računar.");
        // A non-zero offset such as +02:00 is rejected even for a future instant. Expiry is
        // exclusive, so an ExpiresAt equal to now already fails.
        if (manifest.ExpiresAt.Offset != TimeSpan.Zero || DateTimeOffset.UtcNow >= manifest.ExpiresAt) throw new InvalidOperationException("Licenca modula je istekla.");
        return manifest;
    }
    private static byte[] Read(ZipArchiveEntry entry, int maximum)
    {
        // entry.Length is the uncompressed size recorded in the zip; empty entries are rejected
        // along with oversized ones.
        if (entry.Length is < 1 || entry.Length > maximum) throw new InvalidOperationException("Datoteka u modulu ima nedozvoljenu veličinu.");
        using var stream = entry.Open();
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        return memory.ToArray();
    }
}
