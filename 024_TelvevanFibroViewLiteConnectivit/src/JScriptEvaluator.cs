/*
 * Evaluates JScript text with the .NET JScript engine and converts the result into C# values. A
 * static constructor compiles a small JScript class with an Eval method into an in-memory assembly
 * once, and every call reaches that single shared instance by reflection. Each evaluation puts a
 * `var $ = ...;` line in front of the caller's script, built from a context object serialized with
 * Json.NET, so scripts read their input through `$`. The generic Eval stores the raw result, a
 * value converted to T through a JSON round trip where possible, and any exception in a
 * JScriptEvalResult.
 */
namespace Telvevan.FibroViewLite.Connectivity
{
    using Microsoft.JScript;
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Reflection;
    using System.CodeDom.Compiler;
    using System.Linq;
    using System.Collections;

    /// <summary>
    /// Provides a simple library to evaluate the javascript in C# applications.
    /// </summary>
    internal class JScriptEvaluator
    {
        private static object _evaluator = null;
        private static Type _evaluatorType = null;
        private static readonly IList<string> _predefinedJs = null;
        /// <summary>
        /// JScript source compiled by the static constructor; its Eval passes the text to JScript's
        /// own eval, whose result is the value of the last statement run.
        /// </summary>
        private static readonly string _jsEvalSource = @"package Evaluator
            {
               class Evaluator
               {
                  public function Eval(expr : String) : Object 
                  { 
                     return eval(expr); 
                  }
               }
            }";

        // Create an instance from the JS Evaluator class since 
        // the DynamicInvoke method will not work since our
        // class is implicit not explicit per the overloaded
        // Eval methods.
        static JScriptEvaluator()
        {
            // GenerateInMemory keeps the compiled assembly in memory, and it is read straight from
            // res.CompiledAssembly.
            var parameters = new CompilerParameters() { GenerateInMemory = true };

            var res = new JScriptCodeProvider().CompileAssemblyFromSource(parameters, _jsEvalSource);
            // The type is looked up by its package-qualified name, matching the package and class
            // declared in the source string.
            _evaluatorType = res.CompiledAssembly.GetType("Evaluator.Evaluator");
            _evaluator = Activator.CreateInstance(_evaluatorType);
        }


        /// <summary>
        /// Evaluate the javascript snippet and then converts the result to an object of type T
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="jscript"></param>
        /// <param name="context">will be serialized to JSON, converted to Javascript in the following form: var $ = {serialized JSON}</param>
        /// <returns></returns>
        public static JScriptEvalResult<T> Eval<T>(string jscript, object context) where T : new()
        {
            // Every outcome goes into this result; exceptions are caught below and stored in
            // Error, so callers check IsSuccess instead of catching.
            JScriptEvalResult<T> result = new JScriptEvalResult<T>();
            try
            {
                var eval = Eval(jscript, context);
                result.Result = eval;
                string json;
                // Conversion to T is tried in order: a JScript object is flattened by ToObject and
                // round-tripped through JSON; otherwise any value Json.NET can serialize is
                // round-tripped; a dynamic cast is tried only if serialization fails. For example,
                // a script that returns a number has that number serialized to its JSON digits and
                // deserialized into T.
                if (eval is JSObject && TrySerializeJSObject((JSObject)eval, out json))
                {
                    result.TResult = JsonConvert.DeserializeObject<T>(json);
                }
                else if (TrySerializeObject(eval, out json))
                {
                    result.TResult = JsonConvert.DeserializeObject<T>(json);
                }
                else
                {
                    // A failing cast throws here and is recorded in Error like any other
                    // exception.
                    result.TResult = (T)(dynamic)eval;
                }
            }
            catch (Exception e)
            {
                result.Error = e;
            }
            return result;
        }

        /// <summary>
        /// Evaluate the JS an return a dynamic object to be resolved at runtime
        /// </summary>
        /// <param name="jscript"></param>
        /// <returns></returns>
        public static object Eval(string jscript)
        {
            return Eval(jscript, null);
        }

        public static object Eval(string jscript, object context)
        {
            // Any predefined script text comes first, then the context assignment, then the
            // caller's script, so the script can use both $ and earlier definitions.
            var lines = new List<string>(_predefinedJs ?? Enumerable.Empty<string>());
            // Example: a context of new { Id = 5 } yields the line var $ = {"Id":5}; and a null
            // context yields var $ = null;.
            var contextVariable = ToJsVariable(context, "$");
            lines.Add(contextVariable);
            lines.Add(jscript);

            // Reflection is used because the compiled Evaluator type is known only at run time;
            // the lines are joined with newlines into one string that JScript evaluates in a
            // single call.
            return _evaluatorType.InvokeMember("Eval",
                           BindingFlags.InvokeMethod, null, _evaluator,
                           new object[] { string.Join(Environment.NewLine, lines) });
        }

        private static IList<string> LoadPredefinedJs()
        {
            var jsScripts = new List<string>();
            var files = Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "js"), "*.js", SearchOption.TopDirectoryOnly);

            foreach (var f in files)
            {
                try
                {
                    var jsScript = File.ReadAllText(f);
                    jsScripts.Add(jsScript);
                }
                catch
                {
                    // just omit the file...
                }
            }

            return jsScripts.AsReadOnly();
        }

        private static string ToJsVariable(object @object, string variableName)
        {
            var assignment = string.Empty;

            if (@object == null)
            {
                // A null context still declares $, so scripts can test it without a reference
                // error.
                assignment = "var " + variableName + " = null;";
            }
            else
            {
                if (TrySerializeObject(@object, out string json))
                {
                    assignment = "var " + variableName + " = " + json + ";";
                }
                else
                {
                    // When Json.NET cannot serialize the object, its ToString text is inserted
                    // unchanged as the right-hand side.
                    assignment = string.Format("var {0} = {1};", variableName, @object);
                }
            }

            return assignment;
        }

        private static bool TrySerializeObject(object @object, out string json)
        {
            json = null;
            try
            {
                // Formatting.None keeps the JSON on one line, which suits the single assignment
                // statement it is placed in.
                json = JsonConvert.SerializeObject(@object, Formatting.None);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Exceptions from ToObject or serialization are swallowed and reported as false, which
        /// lets Eval&lt;T&gt; fall back to the next conversion.
        /// </summary>
        private static bool TrySerializeJSObject(JSObject jsobject, out string json)
        {
            try
            {
                var @object = ToObject(jsobject);
                json = JsonConvert.SerializeObject(@object);
                return true;
            }
            catch (Exception)
            {
                json = null;
            }
            return false;
        }

        private static object ToObject(JSObject jsobject)
        {
            var dict = new Dictionary<string, object>();
            var fields = jsobject.GetFields(BindingFlags.Public);
            if (fields.Length == 0)
            {
                // An object with no public fields is represented by its JScript string conversion,
                // so it serializes as a JSON string rather than a JSON object.
                return Microsoft.JScript.Convert.ToString(jsobject, true);
            }
            else
            {
                foreach (var field in fields)
                {
                    var key = field.Name;
                    var value = field.GetValue(jsobject);
                    // Nested JScript objects are converted recursively into nested dictionaries,
                    // which Json.NET writes as nested JSON objects; other values are stored as
                    // returned.
                    if (value is JSObject)
                    {
                        dict[key] = ToObject((JSObject)value);
                    }
                    else
                    {
                        dict[key] = value;
                    }
                }
                return dict;
            }
        }

        /// <summary>
        /// Result holds the raw engine value, TResult the converted value (default when conversion
        /// was not reached), and Error the caught exception.
        /// </summary>
        public class JScriptEvalResult<T> where T : new()
        {
            public object Result { get; set; }

            public T TResult { get; set; }

            public Exception Error { get; set; }

            /// <summary>
            /// True exactly when no exception was recorded; TResult can still be default, for
            /// example when the round-tripped JSON was null.
            /// </summary>
            public bool IsSuccess
            {
                get { return Error == null; }
            }
        }
    }
}
