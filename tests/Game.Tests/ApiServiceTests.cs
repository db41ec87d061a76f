/*
 * Exercises ApiService and BaseApiClient against an in-process BackendServer, with a new server
 * for each test. Every asynchronous call goes through Frames.Await, which starts the call inside
 * Engine.Run and runs engine frames until the task finishes or ten seconds pass. The tests share
 * the BaseApiClient.Instance singleton. The BackendServer constructor points its BaseUrl at the
 * new server and clears its token, and LogIn stores the token and user id that later authenticated
 * calls rely on.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    /// <summary>ApiService gegen den Backend-Stand-in, wie das Spiel es aufruft.</summary>
    public class ApiServiceTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance of the class for every test, so each test gets its own
        /// server instance.
        /// </summary>
        private readonly BackendServer server;

        public ApiServiceTests()
        {
            // Runs before the server starts, so the engine is reset and the persistent data path
            // already points at a new temporary folder.
            Frames.Fresh();
            server = new BackendServer();
        }

        public void Dispose() => server.Dispose();

        private static T Await<T>(Func<Task<T>> call) => Frames.Await(call);

        private static RegisterDto User(string name) =>
            new RegisterDto { Username = name, Email = name + "@example.org", Password = "geheim1", Type = RoleType.Coach, Language = Language.de };

        /// <summary>
        /// Stores the token and user id only when the login succeeded. A failed login leaves the
        /// client's previous credentials in place, and the caller checks the returned Token or
        /// ErrorCode. Assumes UserId is set whenever Token is.
        /// </summary>
        private static LoginResponse LogIn(string nameOrEmail, string password = "geheim1")
        {
            var response = Await(() => ApiService.Instance.LoginAsync(new LoginDto { UsernameOrEmail = nameOrEmail, Password = password }));
            if (response.Token != null)
            {
                BaseApiClient.Instance.JwtToken = response.Token;
                BaseApiClient.Instance.CurrentUserId = response.UserId.Value;
            }
            return response;
        }

        [Fact]
        public void Register_refuses_a_taken_name_and_a_taken_email()
        {
            Assert.True(Await(() => ApiService.Instance.RegisterAsync(User("anna"))).success);
            // The name differs from the first account only in case and the email is new, so only
            // the username check can refuse it.
            var name = Await(() => ApiService.Instance.RegisterAsync(new RegisterDto { Username = "ANNA", Email = "x@example.org", Password = "p" }));
            Assert.Equal((false, "username_taken"), (name.success, name.errorCode));
            // Here only the email repeats, which yields email_taken instead.
            var email = Await(() => ApiService.Instance.RegisterAsync(new RegisterDto { Username = "bert", Email = "anna@example.org", Password = "p" }));
            Assert.Equal((false, "email_taken"), (email.success, email.errorCode));
        }

        [Fact]
        public void Login_by_name_or_email_checks_the_password()
        {
            Await(() => ApiService.Instance.RegisterAsync(User("carl")));
            // A wrong password returns a null Token, so LogIn stores nothing.
            Assert.Null(LogIn("carl", "falsch").Token);
            var byEmail = LogIn("carl@example.org");
            Assert.False(string.IsNullOrEmpty(byEmail.Token));
            // Name and email resolve to the same account id.
            Assert.Equal(byEmail.UserId, LogIn("carl").UserId);
        }

        [Fact]
        public void An_outdated_client_is_refused_with_the_required_version()
        {
            // The default server is stopped first so that the strict one becomes the client's
            // target, because its constructor repoints BaseUrl.
            server.Dispose();
            using var strict = new BackendServer("2.0.0");
            // Set below the 2.0.0 minimum. The finally block restores 1.0.0 so that later tests do
            // not run as an outdated client.
            Application.version = "1.9.9";
            try
            {
                // The version endpoint still answers an outdated client, so the client can learn
                // the minimum.
                Assert.Equal("2.0.0", Await(() => ApiService.Instance.GetServerVersionAsync()).Minimum);
                var register = Await(() => ApiService.Instance.RegisterAsync(User("dora")));
                // Register reports the refusal through its errorCode and requiredVersion fields,
                // and login reports it through ErrorCode and RequiredVersion.
                Assert.Equal(("client_outdated", "2.0.0"), (register.errorCode, register.requiredVersion));
                var login = LogIn("dora");
                Assert.Equal(("client_outdated", "2.0.0"), (login.ErrorCode, login.RequiredVersion));
            }
            finally { Application.version = "1.0.0"; }
        }

        [Fact]
        public void Without_a_token_the_server_answers_401_and_the_client_gets_nothing()
        {
            // No login happened in this test, so the token is the empty string that the server
            // constructor set. The client turns the 401 into null.
            Assert.Null(Await(() => BaseApiClient.Instance.GetAsync<FullToolInstanceDto>("api/tool-instances/current")));
            Assert.Null(Await(() => ApiService.Instance.UpsertDiaryAsync(new Diary())));
        }

        [Fact]
        public void A_new_user_gets_a_default_tool_instance_with_diary_renriren_and_analyses()
        {
            Await(() => ApiService.Instance.RegisterAsync(User("emil")));
            LogIn("emil");
            // A new account has no tool instance until CreateDefaultToolInstanceAsync runs.
            Assert.Null(Await(() => ApiService.Instance.GetCurrentToolInstanceAsync()));
            Assert.True(Await(() => ApiService.Instance.CreateDefaultToolInstanceAsync()));
            var instance = Await(() => ApiService.Instance.GetCurrentToolInstanceAsync());
            Assert.Equal(GuideEnum.None, instance.Guide.Type);

            var diary = new Diary { Id = Guid.NewGuid() };
            // An upsert with a client-chosen id keeps that id.
            Assert.Equal(diary.Id, Await(() => ApiService.Instance.UpsertDiaryAsync(diary)).Id);

            // Creating a RENRIREN also creates its holo map, whose id is then filled in.
            var renriren = Await(() => ApiService.Instance.CreateRenrirenAsync(instance.Id));
            Assert.NotEqual(Guid.Empty, renriren.HoloMapId);
            var role = new Role { Name = "Kunde" };
            var map = Await(() => ApiService.Instance.UpsertHoloMapAsync(new FullHoloMapDto { Id = renriren.HoloMapId, Roles = { role } }));
            Assert.Equal("Kunde", map.Roles.Single().Name);

            var impact = Await(() => ApiService.Instance.CreateImpactAnalysisAsync(renriren.Id));
            Assert.True(Await(() => ApiService.Instance.AddImpactRowAsync(impact.Id, new AddRowToAnalysisDto { FlowId = Guid.NewGuid(), RowLabel = "Geld" })));
            var row = Await(() => ApiService.Instance.GetImpactAnalysisAsync(impact.Id)).Rows.Single();
            Assert.True(Await(() => ApiService.Instance.DeleteImpactRowAsync(impact.Id, row.Id)));
            Assert.Empty(Await(() => ApiService.Instance.GetImpactAnalysisAsync(impact.Id)).Rows);

            var innovation = Await(() => ApiService.Instance.CreateValueCreationAnalysisAsync(renriren.Id));
            Assert.True(Await(() => ApiService.Instance.AddValueCreationRowAsync(innovation.Id, new AddRowToAnalysisDto { FlowId = Guid.NewGuid() })));
            var innovationRow = Await(() => ApiService.Instance.GetValueCreationAnalysisAsync(innovation.Id)).Rows.Single();
            Assert.True(Await(() => ApiService.Instance.DeleteValueCreationRowAsync(innovation.Id, innovationRow.Id)));

            var newFlow = Await(() => ApiService.Instance.CreateNewFlowCreationAnalysisAsync(renriren.Id));
            Assert.True(Await(() => ApiService.Instance.AddNewFlowCreationRowAsync(newFlow.Id, new AddRowToAnalysisDto { FlowId = Guid.NewGuid() })));
            var newFlowRow = Await(() => ApiService.Instance.GetNewFlowCreationAnalysisAsync(newFlow.Id)).Rows.Single();
            Assert.True(Await(() => ApiService.Instance.DeleteNewFlowCreationRowAsync(newFlow.Id, newFlowRow.Id)));

            // The create call runs inside the initializer, so the new analysis id exists before
            // the upsert is sent.
            var exchange = Await(() => ApiService.Instance.UpsertExchangeAnalysisAsync(new FullExchangeAnalysisDto
            { Id = Await(() => ApiService.Instance.CreateExchangeAnalysisAsync(renriren.Id)).Id, Sources = { role } }));
            Assert.Equal(role.Id, exchange.Sources.Single().Id);

            // Reading the instance again shows that everything created above hangs off its single
            // VNA.
            var current = Await(() => ApiService.Instance.GetCurrentToolInstanceAsync());
            var vna = current.VNAs.Single();
            Assert.Equal("Kunde", vna.HoloMap.Roles.Single().Name);
            Assert.Equal(impact.Id, vna.ImpactAnalysis.Id);
        }

        [Fact]
        public void Wiping_clears_the_data_but_keeps_the_accounts_and_is_refused_against_production()
        {
            Await(() => ApiService.Instance.RegisterAsync(User("fred")));
            LogIn("fred");
            Await(() => ApiService.Instance.CreateDefaultToolInstanceAsync());
            Assert.True(Await(() => ApiService.Instance.WipeDatabaseAsync()));
            // After the wipe the account has no tool instance again, yet it can still log in.
            Assert.Null(Await(() => ApiService.Instance.GetCurrentToolInstanceAsync()));
            Assert.NotNull(LogIn("fred").Token);

            // WipeDatabaseAsync returns false while the base URL equals the production URL. The
            // next line points the client back at the local server so later calls use it.
            BaseApiClient.Instance.BaseUrl = TestSessionManager.ProductionUrl;
            Assert.False(Await(() => ApiService.Instance.WipeDatabaseAsync()));
            BaseApiClient.Instance.BaseUrl = server.Url;
        }
    }
}
