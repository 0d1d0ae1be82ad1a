/*
 * Exercises Program.Invoke against the handlers in the TestExample assembly and one defined here.
 * The tests check how the payload reaches each parameter kind and how each return kind becomes
 * bytes. They also check what handlers print to the console, and that handler exceptions arrive
 * unwrapped.
 */
using System;
using System.IO;
using System.Text;
using Example;
using Newtonsoft.Json;
using Xunit;

namespace Tests
{
    public class HandlerTests
    {
        /// <summary>
        /// For example, Run("Handler", "abc") invokes
        /// "TestExample::TestExample.CSharpTest::Handler" and decodes the returned bytes as UTF-8.
        /// </summary>
        static string Run(string method, string payload, string type = "CSharpTest")
        {
            return Encoding.UTF8.GetString(Program.Invoke($"TestExample::TestExample.{type}::{method}", Encoding.UTF8.GetBytes(payload)));
        }

        [Fact]
        public void ContextHandlerEchoesPayloadAndUserData()
        {
            // Set in the process environment, where FunctionContext.GetUserData reads it.
            Environment.SetEnvironmentVariable("ud-a", "from env");
            var output = Run("ContextHandler", "abc");
            Assert.Contains("Payload:          abc.", output);
            Assert.Contains("User data(ud-a):  from env", output);
            Assert.Contains("User data(ud-notexist): \n", output);
            Assert.Contains("User data(ud-notexist-default): default value", output);
            Assert.Contains("Payload:          .", Run("ContextHandler", ""));
        }

        [Fact]
        public void HandlerWritesInputAndUname()
        {
            var output = Run("Handler", "abc");
            Assert.Contains("input: abc.", output);
            // Only checks that some uname text follows, since it differs per machine.
            Assert.Matches("uname: .+", output);
        }

        [Fact]
        public void ContextHandlerSerializerReturnsEmbeddedEvent()
        {
            var output = Run("ContextHandlerSerializer", "{'KetTest': 'k'}");
            // A default Guid string has hyphens, so this fixed 32-digit id is not
            // FunctionContext's RequestId.
            Assert.Contains("\"requestId\":\"11cdcdcf33949dc6d722640a13091c77\"", output);
            Assert.Contains("\"x-real-ip\":\"203.0.113.10\"", output);
            // Newtonsoft's reader exception reaches the test as itself because Invoke does not
            // wrap it.
            Assert.Throws<JsonReaderException>(() => Run("ContextHandlerSerializer", "not json"));
        }

        /// <summary>
        /// Returns a BufferedStream rather than a MemoryStream to show that Invoke reads any
        /// Stream; it is public and static so GetMethod finds it and no instance is needed.
        /// </summary>
        public static Stream BufferedHandler(string payload)
        {
            return new BufferedStream(new MemoryStream(Encoding.UTF8.GetBytes(payload)));
        }

        [Fact]
        public void AnyReturnedStreamIsRead()
        {
            Assert.Equal("abc", Encoding.UTF8.GetString(Program.Invoke("Tests::Tests.HandlerTests::BufferedHandler", Encoding.UTF8.GetBytes("abc"))));
        }

        [Theory]
        [InlineData("ContextHanlderSim", "abc", "hello message:abc")]
        [InlineData("ByteHandler", "abc", "hello, 'abc'(byte[] type)")]
        [InlineData("StringHandler", "abc", "hello, 'abc'(string type)")]
        [InlineData("StaticHandler", "abc", "Hello, abc")]
        [InlineData("NoParamHandler", "abc", "no param")]
        [InlineData("ReturnEmptyWithSuccess", "abc", "")]
        public void HandlerReturnsResult(string method, string payload, string expected)
        {
            Assert.Equal(expected, Run(method, payload));
        }

        [Theory]
        [InlineData("NoRetHandler", "hello, 'abc'")]
        [InlineData("hello", "Hello, abc")]
        public void HandlerWritesToConsole(string method, string expected)
        {
            // Console.Out is swapped to capture what the handler prints, and finally restores it
            // for later tests.
            var console = new StringWriter();
            var stdout = Console.Out;
            Console.SetOut(console);
            try
            {
                Assert.Equal("", Run(method, "abc"));
            }
            finally
            {
                Console.SetOut(stdout);
            }
            Assert.Contains(expected + Environment.NewLine, console.ToString());
        }

        [Fact]
        public void ExceptionKeepsHandlerStackTrace()
        {
            // The exception type lives in another assembly, so it is matched by name.
            var e = Assert.ThrowsAny<Exception>(() => Run("test1", "", "TestException"));
            Assert.Equal("MyException", e.GetType().Name);
            Assert.Equal("test", e.Message);
            // Frames from test3 back to test1 survive only because Invoke rethrows nothing and
            // wraps nothing.
            Assert.Matches(@"test3[\s\S]*test2[\s\S]*test1", e.StackTrace);
        }
    }
}
