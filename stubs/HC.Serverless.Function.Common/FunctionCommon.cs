// Stand-in for the FunctionGraph C# SDK (HC.Serverless.Function.Common), which no registry serves here.
// It holds only the members that src/CSharpTest.cs calls; JsonSerializer hands its work on to Newtonsoft.Json.
// The two interfaces are implemented on the runtime's side (example/).
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace HC.Serverless.Function.Common
{
    public interface IFunctionLogger
    {
        void Logf(string format, params object[] args);
    }

    public interface IFunctionContext
    {
        string RequestId { get; }
        string FunctionName { get; }
        string FunctionVersion { get; }
        string PackageName { get; }
        IFunctionLogger Logger { get; }
        string GetUserData(string key, string defaultValue);
    }

    public class JsonSerializer
    {
        public T Deserialize<T>(Stream input)
        {
            return Newtonsoft.Json.JsonSerializer.CreateDefault().Deserialize<T>(new JsonTextReader(new StreamReader(input)));
        }

        public Stream Serialize<T>(T value)
        {
            return new MemoryStream(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value)));
        }
    }
}
