/*
 * Provides test entry points for a serverless function runtime. Each public method takes the
 * request in a different shape (stream with or without a context, byte array, string, none) and
 * returns a reply built from it. ContextHandler and Handler log or write environment details.
 * Handler also shells out through ExecuteAndGetOutput to read command output.
 * ContextHandlerSerializer round-trips a fixed JSON sample through TestJson and its nested types.
 * TestException builds a three-level call chain that ends in a thrown MyException.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using HC.Serverless.Function.Common;
using System.Diagnostics;

namespace TestExample
{
    public class CSharpTest
    {
        public CSharpTest()
        {
            Console.WriteLine("##############CSharpTest Constructor been called.");
        }

        /// <summary>
        /// Runs a program with no shell and standard output redirected, then returns everything it
        /// printed. The uname, ps, which, ls and find wrappers below all rely on this to collect
        /// output.
        /// </summary>
        string ExecuteAndGetOutput(string exe, string param)
        {
            using (Process process = new Process())
            {
                process.StartInfo = new ProcessStartInfo()
                {
                    FileName = exe,
                    Arguments = param,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true,
                };

                process.Start();
                string ret = "";

                // Reads output until the stream ends before waiting for the process to exit. A
                // child that fills the pipe buffer would block while the parent waits, so this
                // order avoids that.
                while (!process.StandardOutput.EndOfStream)
                {
                    ret += process.StandardOutput.ReadLine();
                    // Each line gets a trailing newline, so output lines "a" and "b" give
                    // "a\nb\n". A program that prints nothing gives "".
                    ret += "\n";
                }

                process.WaitForExit();
                process.StandardOutput.Close();

                return ret;
            }
        }
        string uname()
        {
            return ExecuteAndGetOutput("uname", "-a");
        }

        string pstree()
        {
            return ExecuteAndGetOutput("ps", "-ef --forest");
        }

        string whichdotnet()
        {
            return ExecuteAndGetOutput("which", "dotnet");
        }

        string lslang()
        {
            return ExecuteAndGetOutput("ls", "-l /var/lang");
        }
        string lslangbin()
        {
            return ExecuteAndGetOutput("ls", "-l /var/lang/bin");
        }
        string lsvarruntime()
        {
            return ExecuteAndGetOutput("ls", "-l /var/runtime");
        }
        string lsvartask()
        {
            return ExecuteAndGetOutput("ls", "-l /var/task");
        }

        string findxml()
        {
            // The doubled quotes in the verbatim string become literal quotes around the name
            // pattern in the argument string passed to find.
            return ExecuteAndGetOutput("find", @"/var -name ""*.xml""");
        }

        string readFileBase64(string filePath)
        {
            // Loads the whole file into memory before encoding it, so the returned Base64 text is
            // about four thirds the file's size.
            var bytes = File.ReadAllBytes(filePath);
            return Convert.ToBase64String(bytes);
        }

        public Stream ContextHandler(Stream input, IFunctionContext context)
        {
            string payload = "";

            // A null or empty input stream leaves payload as the empty string rather than failing.
            if (input != null &&  input.Length > 0)
            {
                // The buffer is sized to the full stream length and the bytes are decoded as
                // UTF-8.
                var buf = new byte[input.Length];
                input.Read(buf, 0, (int)input.Length);
                payload = Encoding.UTF8.GetString(buf);
            }

            IFunctionLogger logger = context.Logger;

            logger.Logf("CSharp runtime test(v1.0.2)");

            // Every environment variable goes to the function logger, not into the response.
            var env = System.Environment.GetEnvironmentVariables();
            foreach (var key in env.Keys)
            {
                logger.Logf("Environment: {0} <=> {1}.", key, env[key]);
            }

            var streamOut = new MemoryStream();
            // Disposing this writer also closes streamOut. That is why the bytes are taken
            // afterwards with ToArray, which still works on a closed MemoryStream, and wrapped in
            // a new stream.
            using (var w = new StreamWriter(streamOut))
            {
                w.WriteLine("CSharp runtime test(v1.0.2)");

                w.WriteLine("=====================================");
                w.WriteLine("Request Id:       {0}", context.RequestId);
                w.WriteLine("Payload:          {0}.", payload);
                w.WriteLine("Function Name:    {0}", context.FunctionName);
                w.WriteLine("Function Version: {0}", context.FunctionVersion);
                w.WriteLine("Package:          {0}", context.PackageName);
                w.WriteLine("User data(ud-a):  {0}", context.GetUserData("ud-a",""));
                w.WriteLine("User data(ud-notexist): {0}", context.GetUserData("ud-notexist", ""));
                w.WriteLine("User data(ud-notexist-default): {0}", context.GetUserData("ud-notexist", "default value"));
                w.WriteLine("=====================================");
            }

            // Logs the reply as hyphen-separated hex bytes, so the text "CS" would appear as
            // "43-53".
            logger.Logf("==>{0}.", BitConverter.ToString(streamOut.ToArray()));

            return new MemoryStream(streamOut.ToArray());
        }

        public Stream Handler(Stream input)
        {
            string payload = "";
            if (input != null &&  input.Length > 0)
            {
                var buf = new byte[input.Length];
                input.Read(buf, 0, (int)input.Length);
                payload = Encoding.UTF8.GetString(buf);
            }


            var streamOut = new MemoryStream();
            // The final argument leaves streamOut open after the writer is disposed. Disposal
            // still flushes the 1024-byte buffer into it.
            using (var writer = new StreamWriter(streamOut, Encoding.UTF8, 1024, true))
            {
                writer.WriteLine("hello, lambda c#(one parameter).");
                writer.WriteLine("input: {0}.", payload);
                writer.WriteLine("OS: {0}", Environment.OSVersion.ToString());
                writer.WriteLine("uname: {0}", uname());

                IDictionary dict = Environment.GetEnvironmentVariables();
                // Environment variables go to the console here and are not written to the
                // response.
                foreach (string key in dict.Keys)
                {
                    Console.WriteLine("TEST Env: {0} <=> {1}.", key, dict[key]);
                }
            }

            // Rewinds to the start; otherwise the caller would begin reading at the end and get no
            // bytes.
            streamOut.Seek(0, SeekOrigin.Begin);
            return streamOut;
        }

        public Stream ContextHandlerSerializer(Stream input, IFunctionContext context)
        {
            IFunctionLogger logger = context.Logger;
            logger.Logf("CSharp runtime test(v1.0.2)");

            // The same serializer instance first reads the caller's input, then the fixed sample
            // below, then writes the reply.
            var serializer = new JsonSerializer();
            TestJson inputJson = serializer.Deserialize<TestJson>(input);
            // A null result from the input skips the log line, so an input that does not
            // deserialize does not stop the method.
            if(inputJson != null) logger.Logf("json Deserialize KetTest={0}", inputJson.KetTest);

            var payload = @"{
    'body': '',
    'requestContext': {
        'apiId': '<api-id>',
        'requestId': '11cdcdcf33949dc6d722640a13091c77',
        'stage': 'RELEASE'
    },
    'headers': {
        'accept-language': 'zh-CN,zh;q=0.8,zh-TW;q=0.7,zh-HK;q=0.5,en-US;q=0.3,en;q=0.2',
        'accept-encoding': 'gzip, deflate, br',
        'x-forwarded-port': '443',
        'x-forwarded-for': '203.0.113.10',
        'accept': 'text/html,application/xhtml+xml,application/xml;q=0.9,*/*;q=0.8',
        'upgrade-insecure-requests': '1',
        'host': 'apigateway.example',
        'x-forwarded-proto': 'https',
        'pragma': 'no-cache',
        'cache-control': 'no-cache',
        'x-real-ip': '203.0.113.10',
        'user-agent': 'Mozilla/5.0 (Windows NT 6.1; Win64; x64; rv:57.0) Gecko/20100101 Firefox/57.0'
    },
'record': [
        {
                'event_version': '1.0',
            'smn': {
                    'topic_urn': 'urn:smn:cn-north-1:<project-id>:test3'
                    }
},
{
                'event_version': '1.0',
            'smn': {
                    'topic_urn': 'urn:smn:cn-north-1:<project-id>:test3'
                    }
}
]
    
}";
            // The reply is built from this fixed sample, not from the caller's input, so the
            // output depends only on the sample.
            var bytesRequest = System.Text.Encoding.UTF8.GetBytes(payload);
            MemoryStream memoryStream = new MemoryStream(bytesRequest);
            var payloadJson = serializer.Deserialize<TestJson>(memoryStream);       

            //通用serializer/deserialize测试
            return serializer.Serialize<TestJson>(payloadJson);
        }

        public Stream ContextHanlderSim(Stream input, IFunctionContext context)
        {
            string payload = "";

            if (input != null && input.Length > 0)  // input may be NULL, check it.
            {
                var buf = new byte[input.Length];
                input.Read(buf, 0, (int)input.Length);
                payload = Encoding.UTF8.GetString(buf);
            }

            // The prefix is always added, so input "x" gives "hello message:x" and null input
            // gives "hello message:".
            payload = "hello message:" + payload;


            var bytes = System.Text.Encoding.UTF8.GetBytes(payload);
            return new MemoryStream(bytes);
        }

        //function handler test
        public string ReturnEmptyWithSuccess(string a, int b, out bool c)
        {
            // Always reports success through the out flag and returns the empty string, whatever
            // the arguments.
            c = true;
            return "";
        }

        //function handler test
        [Conditional("Specify")]
        public void hello(string name)
        {
            // The Conditional attribute removes calls to this method at compile time unless the
            // Specify symbol is defined, so this line only runs in such builds.
            Console.WriteLine("Hello, {0}", name);
        }

        public byte[] ByteHandler(byte[] data)
        {
            // For input bytes of "abc" the reply is the UTF-8 bytes of "hello, 'abc'(byte[]
            // type)".
            string strFromByte = Encoding.UTF8.GetString(data);
            string str = $"hello, '{strFromByte}'(byte[] type)";
            return Encoding.UTF8.GetBytes(str);
        }

        public string StringHandler(string data)
        {
            // For "abc" returns "hello, 'abc'(string type)".
            return $"hello, '{data}'(string type)";
        }

        public void NoRetHandler(byte[] data)
        {
            // The greeting only goes to the console; the caller gets nothing back.
            string strFromByte = Encoding.UTF8.GetString(data);
            string str = $"hello, '{strFromByte}'";
            Console.WriteLine(str);
        }

        public static string StaticHandler(string name)
        {
            // Static, so it can be called without creating a CSharpTest; for "abc" returns "Hello,
            // abc".
            return $"Hello, {name}";
        }
        
        public byte[] NoParamHandler()
        {
            // Returns the same fixed bytes on every call.
            return Encoding.UTF8.GetBytes("no param");
        }
    }

    /// <summary>
    /// Its members match the top-level keys of the sample request: body, requestContext, headers
    /// and record. KetTest is only logged from the caller's input. The class mixes properties and
    /// public fields.
    /// </summary>
    public class TestJson
    {
        public string KetTest { get; set; }

        public string body { get; set; }

        public List<record> record;
        public requestContext requestContext;
        public Dictionary<string, string> headers;
    }

    /// <summary>
    /// Holds the three members of the sample's requestContext object.
    /// </summary>
    public class requestContext
    {
        public string apiId { get; set; }
        public string requestId { get; set; }
        public string stage { get; set; }
    }

    /// <summary>
    /// One entry of TestJson.record; event_version matches the key used in each sample entry.
    /// </summary>
    public class record
    {
        public SmnNotification Notification;
        public string event_version { get; set; }
    }

    public class SmnNotification
    {
        public string topic_urn { get; set; }
    }

    /// <summary>
    /// Carries only a message and is the exception test3 throws to end the chain.
    /// </summary>
    class MyException : Exception
    {
        public MyException(string s) : base(s)
        {
        }
    }

    /// <summary>
    /// test1 calls test2, and test2 calls test3, which throws. Each caller catches the exception
    /// and rethrows it, so callers of test1 receive the MyException.
    /// </summary>
    class TestException
    {
        public void test1(int a = 1)
        {
            try
            {
                test2(a.ToString());
            }   
            catch (Exception expCatch)
            {
                // A bare throw rethrows the caught exception with its original stack trace, so the
                // trace still shows test3.
                throw;
            }
        }
        public void test2(string b = "1",Stream stream = null)
        {
            try
            {
                // Passes 0 for c and forwards b as d; test3 ignores both values.
                test3(0, b);
            }
            catch(Exception expCatch)
            {
                throw;
            }
        }
        public void test3(int c = 1, string d = "2")
        {
            Console.WriteLine("test3=>");
            // Throws on every call after printing, so any call to test1 or test2 ends in this
            // exception.
            throw new MyException("test");
        }
    }
}
