// Does the FunctionGraph C# runtime's part (the host program is not here): it loads the handler named
// Assembly::Namespace.Class::Method, calls it with the payload read from standard input and, where it takes
// one, an IFunctionContext, and writes what it returns to standard output.
using System;
using System.IO;
using System.Reflection;
using System.Text;
using HC.Serverless.Function.Common;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Reads the whole of standard input into memory before the handler runs, so every
            // parameter built from the payload sees the same complete bytes.
            var input = new MemoryStream();
            Console.OpenStandardInput().CopyTo(input);
            try
            {
                // args[0] is the handler string; with no arguments the IndexOutOfRangeException is
                // thrown inside the try and ends as exit code 1.
                var output = Invoke(args[0], input.ToArray());
                Console.OpenStandardOutput().Write(output, 0, output.Length);
                return 0;
            }
            catch (Exception e)
            {
                // Handler exceptions reach here unwrapped, so standard error shows the handler's
                // own exception type and stack.
                Console.Error.WriteLine(e);
                return 1;
            }
        }

        public static byte[] Invoke(string handler, byte[] payload)
        {
            // For example, "TestExample::TestExample.CSharpTest::Handler" gives assembly
            // TestExample, type TestExample.CSharpTest and method Handler; parts after the third
            // are ignored.
            var names = handler.Split("::");
            var type = Assembly.Load(names[0]).GetType(names[1], true);
            // The lookup is by name among public methods only.
            var method = type.GetMethod(names[2]);
            var args = Array.ConvertAll(method.GetParameters(), p => ValueFor(p, payload));
            // Instance handlers get a new object per call from the parameterless constructor.
            var target = method.IsStatic ? null : Activator.CreateInstance(type);
            // DoNotWrapExceptions lets the handler's exception propagate as itself instead of
            // inside a TargetInvocationException.
            switch (method.Invoke(target, BindingFlags.DoNotWrapExceptions, null, args, null))
            {
                case Stream stream:
                    var output = new MemoryStream();
                    stream.CopyTo(output);
                    return output.ToArray();
                case byte[] bytes: return bytes;
                case string text: return Encoding.UTF8.GetBytes(text);
                // A void method or a null return gives empty output.
                default: return new byte[0];
            }
        }

        static object ValueFor(ParameterInfo parameter, byte[] payload)
        {
            var type = parameter.ParameterType;
            // Each Stream parameter gets its own MemoryStream over the same payload.
            if (type == typeof(Stream)) return new MemoryStream(payload);
            if (type == typeof(IFunctionContext)) return new FunctionContext();
            if (type == typeof(byte[])) return payload;
            if (type == typeof(string)) return Encoding.UTF8.GetString(payload);
            // Any other parameter type gets its declared default, or null.
            return parameter.HasDefaultValue ? parameter.DefaultValue : null;
        }
    }

    class FunctionContext : IFunctionContext
    {
        /// <summary>
        /// Fixed per instance, and each IFunctionContext parameter gets a new instance.
        /// </summary>
        public string RequestId { get; } = Guid.NewGuid().ToString();
        public string FunctionName => Environment.GetEnvironmentVariable("RUNTIME_FUNC_NAME");
        public string FunctionVersion => Environment.GetEnvironmentVariable("RUNTIME_FUNC_VERSION");
        public string PackageName => Environment.GetEnvironmentVariable("RUNTIME_PACKAGE");
        public IFunctionLogger Logger { get; } = new FunctionLogger();

        public string GetUserData(string key, string defaultValue)
        {
            return Environment.GetEnvironmentVariable(key) ?? defaultValue;
        }
    }

    class FunctionLogger : IFunctionLogger
    {
        public void Logf(string format, params object[] args)
        {
            // Log lines go to standard error so they never mix with the result on standard output.
            Console.Error.WriteLine(format, args);
        }
    }
}
