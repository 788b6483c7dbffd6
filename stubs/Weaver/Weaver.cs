// Stand-in for Mirror's weaver: gives the compiled game assembly the generated names the real weaver leaves behind.
// C# cannot declare "UserCode_CmdX__Hittable[]__..." so the stand-in writes "_Arr" for "[]"; and since the command
// bodies are written straight into their UserCode_ methods, their lambdas and local functions would be named
// "<UserCode_CmdX__...>g__Y|..." where the weaved game has "<CmdX>g__Y|..." (likewise their iterator classes).
// Both are renamed here, in place.
// Idempotent: a second run finds nothing to rename and leaves the files untouched.
using System;
using System.IO;
using System.Text.RegularExpressions;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace MirrorWeaverStandIn
{
    internal static class Weaver
    {
        private static readonly Regex Generated = new Regex(@"^(<+)UserCode_(.*?)(?:__[^>]*)?>");

        private static string Rename(string name)
        {
            if (name.StartsWith("UserCode_", StringComparison.Ordinal)) return name.Replace("_Arr", "[]");
            return Generated.Replace(name, "$1$2>");
        }

        private static int Main(string[] args)
        {
            string path = args[0], pdb = Path.ChangeExtension(path, ".pdb");
            bool symbols = File.Exists(pdb);
            var read = new ReaderParameters { InMemory = true, ReadSymbols = symbols };
            if (symbols) { read.SymbolStream = new MemoryStream(File.ReadAllBytes(pdb)); read.SymbolReaderProvider = new PortablePdbReaderProvider(); }
            using ModuleDefinition module = ModuleDefinition.ReadModule(new MemoryStream(File.ReadAllBytes(path)), read);
            int renamed = 0;
            foreach (TypeDefinition type in module.GetTypes())
            {
                string name = Rename(type.Name);
                if (name != type.Name) { type.Name = name; renamed++; }
                foreach (MethodDefinition method in type.Methods)
                {
                    name = Rename(method.Name);
                    if (name != method.Name) { method.Name = name; renamed++; }
                    // [IteratorStateMachine(typeof(...))] stores the class name as text: decode it so it is written anew.
                    foreach (CustomAttribute attribute in method.CustomAttributes)
                        if (attribute.AttributeType.Name.EndsWith("StateMachineAttribute", StringComparison.Ordinal)) _ = attribute.ConstructorArguments.Count;
                }
            }
            if (renamed > 0)
            {
                var assembly = new MemoryStream();
                var symbolStream = new MemoryStream();
                var write = new WriterParameters { WriteSymbols = symbols };
                if (symbols) { write.SymbolStream = symbolStream; write.SymbolWriterProvider = new PortablePdbWriterProvider(); }
                module.Write(assembly, write);
                File.WriteAllBytes(path, assembly.ToArray());
                if (symbols) File.WriteAllBytes(pdb, symbolStream.ToArray());
            }
            Console.WriteLine($"Weaver stand-in: {renamed} generated names in {Path.GetFileName(path)}.");
            return 0;
        }
    }
}
