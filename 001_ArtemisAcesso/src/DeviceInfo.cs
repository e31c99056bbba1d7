/*
 * Produces a per-machine identifier that is computed once per process and kept in a static field.
 * It tries the Windows MachineGuid from the registry first. When that value is missing, blank or
 * unreadable, it falls back to an id stored in a file under local app data, creating and saving a
 * new GUID the first time.
 */
using System;
using System.IO;

namespace Artemis.Acesso
{
    /// <summary>
    /// Identificação estável da máquina: o MachineGuid do Windows ou, na falta dele, um id
    /// aleatório que o plugin cria uma vez e guarda em %LocalAppData%\Artemis\dispositivo.id.
    /// </summary>
    public static class DeviceInfo
    {
        private static string _id;

        /// <summary>
        /// The ?? chain runs only while _id is null, and _IdLocal never returns null, so the id is
        /// resolved once and every later call returns the same string.
        /// </summary>
        public static string Id => _id ?? (_id = _MachineGuid() ?? _IdLocal());

        private static string _MachineGuid()
        {
            try
            {
                // The 64-bit registry view is opened explicitly, so a 32-bit process does not read
                // the redirected 32-bit view.
                using (var chave = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64)
                    .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    string guid = chave?.GetValue("MachineGuid") as string;
                    // A value that is empty or only whitespace counts as absent and sends the
                    // lookup to the file fallback.
                    return string.IsNullOrWhiteSpace(guid) ? null : guid.Trim();
                }
            }
            catch { return null; }
        }

        private static string _IdLocal()
        {
            string caminho = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Artemis", "dispositivo.id");
            // If the file cannot be written, the catch still returns a fresh GUID. That GUID is
            // not saved, so the next process gets a different id.
            try
            {
                if (File.Exists(caminho))
                {
                    string lido = File.ReadAllText(caminho).Trim();
                    // An empty file is treated like a missing one and is overwritten with a new
                    // GUID.
                    if (lido.Length > 0) return lido;
                }
                string novo = Guid.NewGuid().ToString();
                Directory.CreateDirectory(Path.GetDirectoryName(caminho));
                File.WriteAllText(caminho, novo);
                return novo;
            }
            catch { return Guid.NewGuid().ToString(); }
        }
    }
}
