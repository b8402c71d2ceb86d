using SolnoDex.models;
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SolnoDex.Tests
{
    /// <summary>
    /// Points %AppData% at a temporary folder before the program's settings are touched, and
    /// starts each test with no orders, balances or trade slots.
    /// </summary>
    public abstract class TestBase
    {
        internal static readonly string AppData = Path.Combine(Path.GetTempPath(), "solnodex-tests-" + System.Diagnostics.Process.GetCurrentProcess().Id);

        protected TestBase()
        {
            Directory.CreateDirectory(AppData);
            Environment.SetEnvironmentVariable("AppData", AppData);
            QPItem.Orders.Clear();
            Balance.Assets.Clear();
            Balance.Currencies.Clear();
            UserInfo.User.Subscriptions.Clear();
        }

        /// <summary>
        /// An HttpClient whose requests the test answers.
        /// </summary>
        internal static HttpClient Client(string pBaseAddress, Func<HttpRequestMessage, string> pAnswer)
        {
            return new HttpClient(new Answering(pAnswer)) { BaseAddress = new Uri(pBaseAddress) };
        }

        /// <summary>
        /// Sets a private field of the object or of one of its base classes.
        /// </summary>
        internal static void SetField(object pTarget, string pName, object pValue)
        {
            for (Type type = pTarget.GetType(); type != null; type = type.BaseType)
            {
                FieldInfo field = type.GetField(pName, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (field != null)
                {
                    field.SetValue(pTarget, pValue);
                    return;
                }
            }
            throw new ArgumentException(pName);
        }

        private class Answering : HttpMessageHandler
        {
            private readonly Func<HttpRequestMessage, string> answer;

            internal Answering(Func<HttpRequestMessage, string> pAnswer)
            {
                answer = pAnswer;
            }

            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, System.Threading.CancellationToken cancellationToken)
            {
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(answer(request)), RequestMessage = request });
            }
        }
    }
}
