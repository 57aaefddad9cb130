// Stand-in for Microsoft.JScript: JScriptCodeProvider. CompileAssemblyFromSource reads each
// "package P { class C { function F(a : T, ...) : R { body } } }" of the sources and emits a dynamic
// assembly with a public type P.C whose public instance methods F(object, ...) run the function on
// Jint (type annotations dropped, eval included). Other CodeDom operations are not supported.
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Text.RegularExpressions;

namespace Microsoft.JScript
{
    public class JScriptCodeProvider : CodeDomProvider
    {
        private static int _count;

        public override string FileExtension => "js";

        /// <summary>
        /// Both obsolete factories throw NotSupportedException here, while the real provider
        /// returns its JScript code generator and compiler.
        /// </summary>
        [Obsolete]
        public override ICodeGenerator CreateGenerator() => throw new NotSupportedException();

        [Obsolete]
        public override ICodeCompiler CreateCompiler() => throw new NotSupportedException();

        /// <summary>
        /// No file is written and Errors stays empty: OutputAssembly, GenerateInMemory and
        /// ReferencedAssemblies are ignored, code outside package classes is skipped, and
        /// unbalanced braces throw ArgumentException, whereas the real compiler reports problems in
        /// CompilerResults.Errors.
        /// </summary>
        public override CompilerResults CompileAssemblyFromSource(CompilerParameters options, params string[] sources)
        {
            var results = new CompilerResults(options?.TempFiles);
            var name = new AssemblyName("JScriptAssembly" + System.Threading.Interlocked.Increment(ref _count));
            var assembly = AppDomain.CurrentDomain.DefineDynamicAssembly(name, AssemblyBuilderAccess.Run);
            var module = assembly.DefineDynamicModule(name.Name);
            foreach (var source in sources)
            {
                foreach (Match package in Regex.Matches(source, @"package\s+([\w.]+)\s*\{"))
                {
                    int packageEnd = MatchBrace(source, package.Index + package.Length - 1);
                    var packageBody = source.Substring(package.Index + package.Length, packageEnd - package.Index - package.Length);
                    foreach (Match cls in Regex.Matches(packageBody, @"class\s+(\w+)\s*\{"))
                        DefineClass(module, package.Groups[1].Value + "." + cls.Groups[1].Value, packageBody, cls.Index + cls.Length - 1);
                }
            }
            results.CompiledAssembly = assembly;
            return results;
        }

        private static void DefineClass(ModuleBuilder module, string fullName, string text, int open)
        {
            var body = text.Substring(open + 1, MatchBrace(text, open) - open - 1);
            var type = module.DefineType(fullName, TypeAttributes.Public | TypeAttributes.Class);
            type.DefineDefaultConstructor(MethodAttributes.Public);
            var run = typeof(JScriptRuntime).GetMethod(nameof(JScriptRuntime.Invoke));
            foreach (Match function in Regex.Matches(body, @"function\s+(\w+)\s*\(([^)]*)\)\s*(:\s*[\w.]+)?\s*\{"))
            {
                int end = MatchBrace(body, function.Index + function.Length - 1);
                var parameters = new List<string>();
                foreach (var p in function.Groups[2].Value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                    parameters.Add(p.Split(':')[0].Trim());
                var script = "function " + function.Groups[1].Value + "(" + string.Join(", ", parameters) + ") "
                    + body.Substring(function.Index + function.Length - 1, end - function.Index - function.Length + 2);
                var argTypes = new Type[parameters.Count];
                for (int i = 0; i < argTypes.Length; i++)
                    argTypes[i] = typeof(object);
                // Every parameter and the return value are typed object whatever the annotation
                // says, while JScript .NET compiles "a : String" as a String parameter.
                var method = type.DefineMethod(function.Groups[1].Value, MethodAttributes.Public, typeof(object), argTypes);
                var il = method.GetILGenerator();
                il.Emit(OpCodes.Ldstr, script);
                il.Emit(OpCodes.Ldstr, function.Groups[1].Value);
                il.Emit(OpCodes.Ldc_I4, argTypes.Length);
                il.Emit(OpCodes.Newarr, typeof(object));
                for (int i = 0; i < argTypes.Length; i++)
                {
                    il.Emit(OpCodes.Dup);
                    il.Emit(OpCodes.Ldc_I4, i);
                    il.Emit(OpCodes.Ldarg, i + 1);
                    il.Emit(OpCodes.Stelem_Ref);
                }
                il.Emit(OpCodes.Call, run);
                il.Emit(OpCodes.Ret);
            }
            type.CreateType();
        }

        private static int MatchBrace(string text, int open)
        {
            int depth = 0;
            for (int i = open; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '"' || c == '\'')
                {
                    for (i++; i < text.Length && text[i] != c; i++)
                        if (text[i] == '\\') i++;
                    continue;
                }
                if (c == '{') depth++;
                else if (c == '}' && --depth == 0) return i;
            }
            throw new ArgumentException("Unbalanced braces in the JScript source.");
        }
    }
}
