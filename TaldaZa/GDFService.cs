/*
 * A client for a remote web API. It finds the server endpoint through a location service or a
 * direct URI, signs in, loads agent models, icon images and project lists, and keeps local lists
 * of owned and shared projects in step with REST responses and SignalR "ProjectChanged" pushes.
 * The constructor starts InitializeAsync and exposes it as Initialization, so callers can await
 * setup before using the other members. Every HTTP call goes through RequestAsync, which adds the
 * version prefix, the token and the headers from the shared RuntimePolicy, and unpacks gzip
 * bodies. Most failures are caught and stored in LastError, and the method returns null or false.
 * Rendering runs on the thread pool, limited by a semaphore sized from MaxThreadsOfReactor.
 */
using TaldaZa.Models;
using TaldaZa.Models.Rendering;
using TaldaZa.Reactor;
using Microsoft.AspNet.SignalR.Client;
using Microsoft.CSharp.RuntimeBinder;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace TaldaZa
{
    public class GDFService
    {
        /// <summary>
        /// The SignalR connection to WebApiUri. It stays null when server events are disabled or
        /// when creating it throws, so every use checks for null first.
        /// </summary>
        private HubConnection hubConnection;
        /// <summary>
        /// Set while the Closed handler is looping on restarts, so that a second Closed event does
        /// not start a parallel restart loop.
        /// </summary>
        private bool tryingToRestart;
        /// <summary>
        /// Set by Reconnecting and cleared by Reconnected. Closed only restarts the connection
        /// while this is still set, that is, when the client's own reconnect began but never
        /// completed.
        /// </summary>
        private bool tryingToReconnect;
        /// <summary>
        /// Backing field. Loaders write it directly to mark "Loading" without raising
        /// IconListLoaded; final states go through the property so that listeners are notified.
        /// </summary>
        private string iconListLoadingState;

        public event Action IconListLoaded;

        /// <summary>
        /// The setter raises IconListLoaded on every assignment, even when the value is the same.
        /// The values used here are "Loading", "Failed", "Warning", "Completed" and null.
        /// </summary>
        public string IconListLoadingState
        {
            get
            {
                return iconListLoadingState;
            }
            set
            {
                iconListLoadingState = value;
                IconListLoaded?.Invoke();
            }
        }

        /// <summary>
        /// Error text from the last icon load. LoadIconImageDataAsync and Logoff reset it to null;
        /// a partial failure lists the failed icon types.
        /// </summary>
        public string IconListLoadingError;

        /// <summary>
        /// Absolute URI of the project last fetched by GetProjectAsync or last saved by
        /// updateAsync, built as WebApiUri + ApiVersion + "/Projects/{id}".
        /// </summary>
        internal Uri projectUri;

        /// <summary>
        /// Holds the token, endpoint, API key and reactor settings. CreateNew hands this same
        /// instance to a new service, so both see the same login state.
        /// </summary>
        [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
        internal RuntimePolicy policy = new RuntimePolicy();

        /// <summary>
        /// Null when no token is held or the token carries no user name. Project ownership is
        /// decided by comparing Owner with this value.
        /// </summary>
        public string LoginUserName
        {
            get {
                return policy.Token?.UserName;
            }
        }

        /// <summary>
        /// Counts and tags for the project lists. In this file the first Update argument carries
        /// changes to owned projects and the second carries changes to shared ones.
        /// </summary>
        public ProjectSumarry ProjectSummary { get; private set; } = new ProjectSumarry();

        /// <summary>
        /// -1 sends no cntMax limit, 0 makes RefreshProjectListAsync fetch only the summary, and a
        /// positive value is sent as cntMax for each page.
        /// </summary>
        internal int ProjectFetchCount = -1;
        internal bool LoadIconImage = true;

        /// <summary>
        /// Assigned by reference to every project this service loads. updateAsync rejects a project
        /// whose IconList is some other list, and icon bytes filled in later show up in every
        /// project.
        /// </summary>
        private List<IconData> IconList = new List<IconData>();

        /// <summary>
        /// Builds a new merged array on each read, sorted newest first by comparing b to a. For
        /// example, an item with UpdatedLong 200 comes before one with 100. Changing the returned
        /// array leaves the stored lists untouched.
        /// </summary>
        public ProjectInfo[] ProjectList
        {
            get
            {
                var items = new List<ProjectInfo>(MyProjectList);
                items.AddRange(SharedProjectList);
                items.Sort((a, b) => { return b.UpdatedLong.Value.CompareTo(a.UpdatedLong.Value); });
                return items.ToArray();
            }
        }

        /// <summary>
        /// When false, InitializeSignalR returns at once, so no hub connection exists and only REST
        /// calls update the project lists.
        /// </summary>
        internal bool ServerEvnetEnabled = true;

        /// <summary>
        /// Raised by UpdateProjectList with the mode and the full item array, after both lists have
        /// been updated.
        /// </summary>
        public event Action<ChangedMode, ProjectInfo[]> ProjectListUpdated;

        /// <summary>
        /// Projects whose Owner equals LoginUserName. Both lists also serve as lock objects for the
        /// push, refresh and save paths.
        /// </summary>
        private List<ProjectInfo> MyProjectList = new List<ProjectInfo>();
        private List<ProjectInfo> SharedProjectList = new List<ProjectInfo>();

        /// <summary>
        /// Null until InitializeSignalR has created a connection; otherwise the hub's current state
        /// name.
        /// </summary>
        public string ConnectionState
        {
            get
            {
                return hubConnection?.State.ToString();
            }
        }

        public event Action ConnectionStateChanged;

        /// <summary>
        /// Setting a different culture changes CurrentUICulture and starts a forced agent-model
        /// reload that is not awaited. The reload requests names for the new culture, so the setter
        /// returns before the models arrive.
        /// </summary>
        public CultureInfo Language
        {
            get { return CultureInfo.CurrentUICulture; }
            set
            {
                if (CultureInfo.CurrentUICulture != value)
                {
                    CultureInfo.CurrentUICulture = value;
                    LoadAgentModelsAsync(true).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Stored in the policy and read each time an HttpClient is built, so a change applies only
        /// to later requests.
        /// </summary>
        public TimeSpan RequestTimeout
        {
            get { return policy.RequestTimeout; }
            set
            {
                if (policy.RequestTimeout != value)
                {
                    policy.RequestTimeout = value;
                }
            }
        }

        /// <summary>
        /// True whenever a token object exists; its expiry is not checked.
        /// </summary>
        public bool IsLoggedIn { get { return policy.Token != null; } }

        public LastError LastError { get; internal set; }

        /// <summary>
        /// Skips InitializeAsync entirely. CreateNew uses it and then replaces policy with an
        /// existing one.
        /// </summary>
        internal GDFService() {}

        /// <summary>
        /// service is a thread count for a reactor controller, "internal", an http(s) URI, or a
        /// name sent to the location server. feature is read differently on each path below.
        /// </summary>
        public GDFService(string service = null, string feature = null, int fetchProjectCount = -1, bool loadIconImage = true, bool serverEvnetEnabled = true)
        {
            ProjectFetchCount = fetchProjectCount;
            LoadIconImage = loadIconImage;
            ServerEvnetEnabled = serverEvnetEnabled;
            // Setup errors such as ArgumentException, UriFormatException or NotSupportedException
            // surface when Initialization is awaited, not from the constructor.
            Initialization = InitializeAsync(service, feature);
        }

        public Task Initialization { get; private set; }

        private async Task InitializeAsync(string service, string feature)
        {
            // The AppDomain name picks the start-up path below and is sent as X-Domain on every
            // request.
            Models.ExtensionMethods.FriendlyName = AppDomain.CurrentDomain.FriendlyName;

            if (IsReactorController)
            {
                // A reactor controller only sets its thread limit and never contacts a server. For
                // example, "4" gives 4, while "0", "abc" or null give 0, which disables the
                // semaphore in Execute.
                if (int.TryParse(service, out int threads) && threads > 0)
                {
                    policy.MaxThreadsOfReactor = threads;
                }
                else
                {
                    policy.MaxThreadsOfReactor = 0;
                }
                return;
            }

            if (service == "internal")
            {
                if (feature == null)
                {
                    throw new ArgumentException();
                }
                service = feature.Split(new[] { ',' }).First();
                feature = null;
            }

            Uri locationUri = null;

            if (service?.StartsWith("http") == true)
            {
                // In a Lambda or ReactorService host with a feature, the feature is used as a
                // bearer access token against the given URI directly. There is no location lookup
                // and no reactor semaphore.
                if ((Models.ExtensionMethods.FriendlyName == "Amazon.Lambda.RuntimeSupport" || Models.ExtensionMethods.FriendlyName == "ReactorService") && !string.IsNullOrWhiteSpace(feature))
                {
                    policy.MaxThreadsOfReactor = 0;
                    if (!service.EndsWith("/"))
                    {
                        service += "/";
                    }
                    policy.WebApiUri = new Uri(service);
                    policy.Token = new AuthenticationToken { Token_type ="bearer", Access_token = feature  };
                    policy.ApiKey = "ReactorLambda";
                    policy.ApiVersion = "v1";
                    locationUri = null;
                }
                else if (Uri.TryCreate($"{service.TrimEnd('/')}/v1", UriKind.Absolute, out locationUri))
                {
                    service = null;
                }
                else
                {
                    throw new UriFormatException("Invalid server uri format.");
                }
            }
            else
            {
                // A plain service name is resolved through the location URI taken from
                // TALDAZA_LOCATION_URI, or the built-in default, and the name goes out as
                // X-Service.
                locationUri = new Uri(Environment.GetEnvironmentVariable("TALDAZA_LOCATION_URI") ?? "https://api.location-service.example/location");
            }

            if (locationUri != null)
            {
                // Fills WebApiUri, ApiVersion and ApiKey, and sometimes Token. It throws
                // NotSupportedException when the location server cannot be reached.
                await policy.UpdateAsync(locationUri, service, feature);
            }

            // The hub is created whether or not a token exists; it is only started below, or later
            // by serverLogin.
            InitializeSignalR();

            // With no token at this point, the caller must sign in with LoginAsync, which repeats
            // these loads.
            if (policy.Token != null)
            {
                await LoadAgentModelsAsync();
                await LoadIconImageDataAsync();
                await RefreshProjectListAsync();

                PVDO = new PVDOService(this);
                ReactorService = new ReactorService(this);

                if (hubConnection != null)
                {
                    // The Authorization header is added before Start so the connection carries the
                    // current token.
                    hubConnection.Headers.Add("Authorization", new System.Net.Http.Headers.AuthenticationHeaderValue(policy.Token.Token_type, policy.Token.Access_token).ToString());
                    await hubConnection.Start();
                }
            }
        }

        private void InitializeSignalR()
        {
            if (!ServerEvnetEnabled)
            {
                return;
            }

            try
            {
                // AbsoluteUri throws when WebApiUri is null. The catch then leaves hubConnection
                // null, and the service runs without push events.
                hubConnection = new HubConnection(policy.WebApiUri.AbsoluteUri);
            }
            catch (Exception)
            {
                return;
            }

            hubConnection.Closed += async () =>
            {
                // Restarts only after an incomplete reconnect, and only one loop at a time.
                if (!tryingToRestart && tryingToReconnect)
                {
                    tryingToRestart = true;
                    while (true)
                    {
                        try
                        {
                            // The first wait is 0 to 4 seconds (Next(0,5) × 1000 ms). After each
                            // failed Start it waits 30, 40 or 50 seconds (Next(3,6) × 10000 ms)
                            // and tries again with no retry limit.
                            await Task.Delay(new Random().Next(0, 5) * 1000);
                            await hubConnection.Start();
                            tryingToRestart = false;
                            break;
                        }
                        catch (Exception ex)
                        {
                            Debug.WriteLine(ex);
                            await Task.Delay(new Random().Next(3, 6) * 10000);
                        }
                    }
                }
            };
            hubConnection.ConnectionSlow += () =>
            {
                Debug.WriteLine("hubConnection is ConnectionSlow");
            };
            hubConnection.Error += (ex) =>
            {
                Debug.WriteLine($"An error occurred during the connection{ex.Message}");
            };
            hubConnection.Received += (str) =>
            {
                Debug.WriteLine($"Received:{str}");
            };
            hubConnection.Reconnected += () =>
            {
                tryingToReconnect = false;
                Debug.WriteLine("Reconnection completed");
            };
            hubConnection.Reconnecting += () =>
            {
                tryingToReconnect = true;
                Debug.WriteLine("Reconnecting");
            };
            hubConnection.StateChanged += (state) =>
            {
                Debug.WriteLine("Connection is now {0}", state.NewState);
                // Lets listeners read the new ConnectionState after each state change.
                ConnectionStateChanged?.Invoke();
            };

            var gdfProxy = hubConnection.CreateHubProxy("WebAPIHub");
            // The server sends an integer mode, cast to ChangedMode, and raw objects, which are
            // turned into ProjectInfo for the current user. This can happen while other updates
            // are running, which is why UpdateProjectList takes locks.
            gdfProxy.On<int, object[]>("ProjectChanged", (mode, data) =>
            {
                var items = ProjectInfo.LoadProjectInfo(data, LoginUserName);
                UpdateProjectList((ChangedMode)mode, items);
            });
        }

        /// <summary>
        /// Splits the items by owner and applies the mode to the matching list. Changed items move
        /// to index 0, so the most recent change comes first. The owned and shared counts in
        /// ProjectSummary are adjusted as well.
        /// </summary>
        private void UpdateProjectList(ChangedMode mode, ProjectInfo[] items)
        {
            // A deferred query, evaluated by both Count() and foreach.
            var myItems = items.Where(x => { return x.Owner == LoginUserName; });

            if (myItems.Count() > 0)
            {
                lock (MyProjectList)
                {
                    foreach (var item in myItems)
                    {
                        // Items are matched by Id. Unknown ids that arrive with Updated or Deleted
                        // are ignored for owned projects.
                        var project = MyProjectList.FirstOrDefault(x => { return x.Id == item.Id; });
                        if (project != null)
                        {
                            if (mode == ChangedMode.Deleted)
                            {
                                mode = ChangedMode.Deleted;
                                MyProjectList.Remove(project);
                                // The first argument of -1 lowers the owned count by one.
                                ProjectSummary.Update(-1, null);
                            }
                            else
                            {
                                // The existing instance takes the new values and keeps its
                                // identity, then moves to the front.
                                project.Adapt(item);
                                MyProjectList.Remove(project);
                                MyProjectList.Insert(0, project);
                                ProjectSummary.Update(null, null, item.Tags.ToArray());
                            }
                        }
                        else if (mode == ChangedMode.Created)
                        {
                            // Only a Created change adds an unknown owned project; the owned count
                            // rises by one.
                            MyProjectList.Insert(0, item);
                            ProjectSummary.Update(1, null, item.Tags.ToArray());
                        }
                    }
                }
            }

            var sharedItems = items.Where(x => { return x.Owner != LoginUserName; });

            if (sharedItems.Count() > 0)
            {
                lock (SharedProjectList)
                {
                    foreach (var item in sharedItems)
                    {
                        var project = SharedProjectList.FirstOrDefault(x => { return x.Id == item.Id; });
                        if (project != null)
                        {
                            // Every item here already has another owner. So an update that sets
                            // Access to Denied removes the shared entry, just as a deletion would.
                            if (mode == ChangedMode.Deleted || (item.Owner != LoginUserName && item.Access == Shared.Denied))
                            {
                                SharedProjectList.Remove(project);
                                ProjectSummary.Update(null, -1);
                            }
                            else
                            {
                                project.Adapt(item);
                                SharedProjectList.Remove(project);
                                SharedProjectList.Insert(0, project);
                                ProjectSummary.Update(null, null, item.Tags.ToArray());
                            }
                        }
                        else if (mode == ChangedMode.Created || (item.Owner != LoginUserName && item.Access > Shared.Denied))
                        {
                            SharedProjectList.Insert(0, item);
                            ProjectSummary.Update(null, 1, item.Tags.ToArray());
                        }
                    }
                }
            }

            // Listeners get the mode as passed in and all items, owned and shared alike.
            ProjectListUpdated?.Invoke(mode, items);
        }

        /// <summary>
        /// The new instance shares policy and so the token and endpoint. It has no Initialization
        /// task, no hub, no lists, no icon list and no PVDO or ReactorService.
        /// </summary>
        internal GDFService CreateNew()
        {
            return new GDFService { policy = policy };
        }

        /// <summary>
        /// A default JsonSerializer reads from the stream. Disposing the reader also closes the
        /// stream the caller passed in.
        /// </summary>
        private T DeserializeFromStream<T>(Stream stream)
        {
            T res;
            var serializer = new JsonSerializer();

            using (var sr = new StreamReader(stream))
            using (var jsonTextReader = new JsonTextReader(sr))
            {
                res = serializer.Deserialize<T>(jsonTextReader);
            }
            return res;
        }

        /// <summary>
        /// Reads a project from a local stream. It attaches the service icon list, prepares it with
        /// no user name and sets its hash baseline, so it starts out unchanged. Returns null and
        /// sets LastError on any failure.
        /// </summary>
        public Project LoadProject(Stream stream)
        {
            Project res = null;
            try
            {
                res = DeserializeFromStream<Project>(stream);
                res.IconList = IconList;
                res.AfterDeserializeObject(null, true);
                res.InitHash();
            }
            catch (Exception e)
            {
                LastError = new LastError(e);
            }
            return res;
        }

        /// <summary>
        /// Same steps as the stream overload, for a JSON string.
        /// </summary>
        internal Project LoadProject(string json)
        {
            Project res = null;
            try
            {
                res = JsonConvert.DeserializeObject<Project>(json);
                res.IconList = IconList;
                res.AfterDeserializeObject(null, true);
                res.InitHash();
            }
            catch (Exception e)
            {
                LastError = new LastError(e);
            }
            return res;
        }

        /// <summary>
        /// Needs an existing token and throws ArgumentException into its own catch otherwise. It
        /// sends the user name, password and AuthUUID as JSON, with nulls sent as empty strings.
        /// RequestAsync posts every type other than GET, DELETE and PUT, so REFRESH is a POST.
        /// </summary>
        public async Task<bool> RefreshAuthAsync(string password)
        {
            try
            {
                if (policy.Token == null)
                {
                    throw new ArgumentException();
                }

                var content = new StringContent(JsonConvert.SerializeObject(new { username = LoginUserName ?? "", password = password ?? "", guid = policy.AuthUUID ?? "" })
                                          , Encoding.UTF8
                                          , "application/json");

                AuthenticationToken token = null;
                var response = await RequestAsync(RequestType.REFRESH, "/Default", content);
                if (response.IsSuccessStatusCode)
                {
                    token = DeserializeFromStream<AuthenticationToken>(await response.Content.ReadAsStreamAsync());
                }

                // The current token is replaced only when the reply carries an access token;
                // otherwise the old token stays and false is returned.
                if (token != null && token.Access_token != null)
                {
                    policy.Token = token;
                    return true;
                }
                else
                {
                    LastError = new LastError(new HttpRequestException("Authentication failed"));
                }
            }
            catch (Exception e)
            {
                LastError = new LastError(e);
            }
            return false;
        }

        /// <summary>
        /// Returns false at once, with no LastError, when a token already exists. A failure at any
        /// later step, including starting the hub, clears the token, so the result is false.
        /// </summary>
        public async Task<bool> LoginAsync(string username, string password)
        {
            if (policy.Token != null)
            {
                return false;
            }

            try
            {
                await Login(username, password);
                policy.Token = idToken;

                if (policy.Token == null || policy.Token.Access_token == null)
                {
                    throw new HttpRequestException("Authentication failed");
                }

                await LoadAgentModelsAsync();
                await LoadIconImageDataAsync();
                await RefreshProjectListAsync();

                await serverLogin();
            }
            catch (Exception ex)
            {
                policy.Token = null;
                LastError = new LastError(ex);
            }
            return IsLoggedIn;
        }

        /// <summary>
        /// The token from the last Login call, or null when that request failed.
        /// </summary>
        internal AuthenticationToken idToken;

        /// <summary>
        /// Sends a form-encoded password grant. The LOGIN type in RequestAsync posts to "Token"
        /// under WebApiUri with no version prefix or auth header. A failed status leaves idToken
        /// null rather than throwing.
        /// </summary>
        internal async Task Login(string username, string password)
        {
            idToken = null;

            var data = new Dictionary<string, string>();
            data.Add("grant_type", "password");
            data.Add("username", username);
            data.Add("password", password);

            var content = new FormUrlEncodedContent(data);

            var response = await RequestAsync(RequestType.LOGIN, null, content);
            if (response.IsSuccessStatusCode)
            {
                Stream stream = await response.Content.ReadAsStreamAsync();
                idToken = DeserializeFromStream<AuthenticationToken>(stream);
            }
        }

        /// <summary>
        /// Creates the PVDO and reactor services for the new session, builds the hub if none exists
        /// yet, and starts it with the new token. After Logoff the hub remains and its headers have
        /// been cleared, so the header can be added again.
        /// </summary>
        internal async Task serverLogin()
        {
            PVDO = new PVDOService(this);
            ReactorService = new ReactorService(this);

            if (hubConnection == null)
            {
                InitializeSignalR();
            }

            if (hubConnection != null)
            {
                hubConnection.Headers.Add("Authorization", new System.Net.Http.Headers.AuthenticationHeaderValue(policy.Token.Token_type, policy.Token.Access_token).ToString());
                await hubConnection.Start();
            }
        }

        /// <summary>
        /// Restarts image downloads, without awaiting them, when no load is running and some icon
        /// of type 0x100 or above still has no Data.
        /// </summary>
        internal void fetchImageCache()
        {
            if (IconListLoadingState != "Loading" && IconList.Any(x => x.Type >= 0x00000100 && x.Data == null))
            {
                LoadIconImagesAsync().ConfigureAwait(false);
            }
        }

        public async Task ReloadAgentModelsAsync()
        {
            await LoadAgentModelsAsync(true);
        }

        /// <summary>
        /// Skips when a load is already running, or when the last load completed and force is not
        /// set. Loading is cleared after both the success and the failure paths.
        /// </summary>
        internal async Task LoadAgentModelsAsync(bool force = false)
        {
            if (AgentModel.Loading || (AgentModel.LoadingState == "Completed" && !force))
            {
                return;
            }

            AgentModel.Loading = true;
            try
            {
                // The current UI culture name is sent as lang, which is why the Language setter
                // forces a reload.
                var uri = "/AgentModels?lang=" + CultureInfo.CurrentUICulture.Name;
                var response = await RequestAsync(RequestType.GET, uri);
                if (response.IsSuccessStatusCode)
                {
                    var list = DeserializeFromStream<List<AgentModel>>(await response.Content.ReadAsStreamAsync());

                    // Existing model instances are kept. Each one whose Name appears in the
                    // response copies the new data and takes that entry's place; ones missing from
                    // the response are appended. For example, existing [A,B] and response [A',C]
                    // give [A updated, C, B].
                    lock (AgentModel.ItemsLock)
                    {
                        foreach (var item in AgentModel.Items)
                        {
                            var newItem = list.FirstOrDefault(x => x.Name == item.Name);
                            if (newItem != null)
                            {
                                item.Copy(newItem);
                                var index = list.IndexOf(newItem);
                                list[index] = item;
                            }
                            else
                            {
                                list.Add(item);
                            }
                        }

                        AgentModel.Items = list.ToArray();
                    }
                    AgentModel.LoadingState = "Completed";
                }
                else
                {
                    AgentModel.LoadingState = "Failed";
                }
            }
            catch (Exception ex)
            {
                // The exception message becomes the loading state, written through the backing
                // field.
                AgentModel.loadingState = ex.Message;
            }
            AgentModel.Loading = false;
        }

        /// <summary>
        /// Does nothing while a load is running; otherwise clears the list and loads it again.
        /// </summary>
        public async Task ReloadIconImageDataAsync()
        {
            if (IconListLoadingState != "Loading")
            {
                IconList.Clear();
                await LoadIconImageDataAsync();
            }
        }

        /// <summary>
        /// Does nothing when LoadIconImage is off. The "Loading" state set here stays until
        /// LoadIconImagesAsync, started below without awaiting, sets a final state.
        /// </summary>
        internal async Task LoadIconImageDataAsync()
        {
            if (!LoadIconImage)
            {
                return;
            }

            iconListLoadingState = "Loading";
            IconListLoadingError = null;
            try
            {
                // The list is cleared in place, because loaded projects hold a reference to this
                // same instance.
                IconList.Clear();

                var response = await RequestAsync(RequestType.GET, "/ImageDatas");
                if (response.IsSuccessStatusCode)
                {
                    foreach (var item in DeserializeFromStream<IconData[]>(await response.Content.ReadAsStreamAsync()))
                    {
                        IconList.Add(item);
                    }

                    LoadIconImagesAsync().ConfigureAwait(false);
                }
                else
                {
                    IconListLoadingError = "Failed to load image data list.";
                    IconListLoadingState = "Failed";
                }
            }
            catch (Exception ex)
            {
                IconListLoadingError = ex.Message;
                IconListLoadingState = "Failed";
            }
        }

        /// <summary>
        /// Downloads icon images one at a time. A failed icon gets the bytes of the fixed embedded
        /// Base64 image, so its Data is no longer null and fetchImageCache will not retry it. The
        /// final state is "Completed", or "Warning" with the failed types, for example "Loading
        /// error: 300,512".
        /// </summary>
        private async Task LoadIconImagesAsync()
        {
            try
            {
                var errList = new List<IconData>();

                // Only types at 0x100 and above are fetched; lower types keep whatever Data came
                // with the list.
                foreach (var icon in IconList.Where(i => i.Type >= 0x00000100))
                {
                    var response = await RequestAsync(RequestType.GET, "/ImageDatas/Icons/" + icon.Type.ToString());
                    if (response.IsSuccessStatusCode)
                    {
                        icon.Data = await response.Content.ReadAsByteArrayAsync();
                    }
                    else
                    {
                        errList.Add(icon);
                        var b64 = "iVBORw0KGgoAAAANSUhEUgAAAEAAAABACAYAAACqaXHeAAAAAXNSR0IArs4c6QAAAARnQU1BAACxjwv8YQUAAAAJcEhZcwAADsQAAA7EAZUrDhsAAAAGYktHRAD/AP8A/6C9p5MAAAAHdElNRQfeBQwMGCI4t8fuAAAAfUlEQVR4Xu3QsQEAIAyAsOr/P1cHvoAs7Jz9RuxSrQZQrQZQrQZQrQZQrQZQrQZQrQZQrQZQrQZQrQZQrQZQrQZQrQZQrQZQrQZQrQZQrQZQrQZQrQZQrQZQrQZQrQZQrQZQrQZQrQZQrQZQrQZQrQZQrQZQrQZQrQZQqZkHVToEfDEdXqMAAAAASUVORK5CYII=";
                        icon.Data = Convert.FromBase64String(b64);
                    }
                }

                if (errList.Count > 0)
                {
                    IconListLoadingError = "Loading error: " + string.Join(",", errList.Select(x => x.Type));
                    IconListLoadingState = "Warning";
                }
                else
                {
                    IconListLoadingState = "Completed";
                }
            }
            catch (Exception ex)
            {
                IconListLoadingError = ex.Message;
                IconListLoadingState = "Failed";
            }
        }

        /// <summary>
        /// Acts only when logged in. Cached lists, the summary and the per-session services are
        /// dropped and the token cleared, while the endpoint, API key and agent models stay. The
        /// hub is stopped and its headers cleared so that serverLogin can add a new Authorization
        /// header.
        /// </summary>
        public void Logoff()
        {
            if (IsLoggedIn)
            {
                IconList.Clear();
                iconListLoadingState = null;
                IconListLoadingError = null;
                MyProjectList.Clear();
                SharedProjectList.Clear();
                ProjectSummary.Initialize();
                PVDO = null;
                ReactorService = null;
                policy.Clear();
                if (hubConnection != null)
                {
                    hubConnection.Stop();
                    hubConnection.Headers.Clear();
                }
            }
        }

        /// <summary>
        /// Returns false while another refresh runs. The next page is appended using "last"
        /// markers, except when everything the summary counts is already loaded: then both lists
        /// are reloaded from the start.
        /// </summary>
        public async Task<bool> RefreshProjectListAsync(bool? shared = null)
        {
            if (ProjectSummary.IsLoading)
            {
                return false;
            }
            ProjectSummary.IsLoading = true;

            if (ProjectFetchCount == 0)
            {
                await GetProjectSumarryAsync();
                ProjectSummary.IsLoading = false;
                return ProjectSummary.Initialized;
            }

            // For example, 10 owned and 5 shared against a summary Total of 15 means a full
            // refresh; against a Total of 40 the next page is fetched.
            var count = MyProjectList.Count + SharedProjectList.Count;
            var refresh = count > 0 && count == ProjectSummary.Total;

            if (refresh || !ProjectSummary.Initialized)
            {
                await GetProjectSumarryAsync();
            }
            if (!ProjectSummary.Initialized)
            {
                ProjectSummary.IsLoading = false;
                return false;
            }

            var qs = new List<string>();

            if (ProjectFetchCount > 0)
            {
                qs.Add(string.Format("cntMax={0}", ProjectFetchCount));
            }

            // When shared is given, only that list is paged, with the marker taken from its last
            // item.
            if (shared != null)
            {
                if (!refresh)
                {
                    var item = shared.Value ? SharedProjectList.LastOrDefault() : MyProjectList.LastOrDefault();
                    if (item != null)
                    {
                        qs.Add(string.Format("last={0}", item.UpdatedLong));
                    }
                }
                qs.Add(string.Format("shared={0}", shared));
            }
            else if(!refresh)
            {
                // Without shared, "last" marks the owned list and "last2" the shared list.
                var item = MyProjectList.LastOrDefault();
                if (item != null)
                {
                    qs.Add(string.Format("last={0}", item.UpdatedLong));
                }

                var item2 = SharedProjectList.LastOrDefault();
                if (item2 != null)
                {
                    qs.Add(string.Format("last2={0}", item2.UpdatedLong));
                }
            }

            var items = await GetProjectListAsync(qs);

            if (items != null)
            {
                // Locks are taken owned then shared. UpdateProjectList holds them one at a time,
                // never both together.
                lock (MyProjectList)
                lock (SharedProjectList)
                {
                    if (refresh)
                    {
                        MyProjectList.Clear();
                        SharedProjectList.Clear();
                    }

                    if (items.Length > 0)
                    {
                        if (shared != null)
                        {
                            if (shared.Value)
                            {
                                SharedProjectList.AddRange(items);
                            }
                            else
                            {
                                MyProjectList.AddRange(items);
                            }
                        }
                        else
                        {
                            MyProjectList.AddRange(items.Where(x => { return x.Owner == LoginUserName; }));
                            SharedProjectList.AddRange(items.Where(x => { return x.Owner != LoginUserName; }));
                        }
                    }
                }
            }

            ProjectSummary.IsLoading = false;
            // Null from the fetch leaves the lists unchanged and returns false; LastError holds
            // the cause.
            return items != null;
        }

        /// <summary>
        /// A search that returns results without touching the stored lists. Values are escaped; for
        /// example, tags ["a","b c"] become "tags=a%2Cb%20c".
        /// </summary>
        public async Task<ProjectInfo[]> GetProjectListAsync(string pattern = null, string[] tags = null, bool? shared = null)
        {
            var qs = new List<string>();
            if (!string.IsNullOrWhiteSpace( pattern))
            {
                qs.Add("pattern=" + Uri.EscapeDataString(pattern));
            }

            if (tags != null)
            {
                qs.Add("tags=" + Uri.EscapeDataString(string.Join(",", tags)));
            }

            if (shared != null)
            {
                // A bool formats as "True" or "False", for example "shared=True".
                qs.Add(string.Format("shared={0}", shared));
            }

            return await GetProjectListAsync(qs);
        }

        /// <summary>
        /// The raw body is handed to ProjectSummary.Initialize. Errors only set LastError, so
        /// callers check ProjectSummary.Initialized afterwards.
        /// </summary>
        private async Task GetProjectSumarryAsync()
        {
            try
            {
                var response = await RequestAsync(RequestType.GET, "/Projects/Summary");
                if (response.IsSuccessStatusCode)
                {
                    ProjectSummary.Initialize(await response.Content.ReadAsStringAsync());
                }
                else
                {
                    LastError = new LastError(response);
                }
            }
            catch (Exception e)
            {
                LastError = new LastError(e);
            }
        }

        private async Task<ProjectInfo[]> GetProjectListAsync(List<string> qs)
        {
            try
            {
                var uri = "/Projects";
                if (qs.Count > 0)
                {
                    // Query parts are joined with "&", for example "/Projects?cntMax=20&last=123".
                    uri += "?" + string.Join("&", qs);
                }
                var response = await RequestAsync(RequestType.GET, uri);
                if (response.IsSuccessStatusCode)
                {
                    var stream = await response.Content.ReadAsStreamAsync();
                    var list =  DeserializeFromStream<ProjectInfo[]>(stream);

                    foreach(var item in list)
                    {
                        // IsOwner is worked out against the current user, because the server reply
                        // does not set it here.
                        item.IsOwner = (item.Owner == LoginUserName);
                    }
                    return list;
                }
                else
                {
                    LastError = new LastError(response);
                }
            }
            catch (Exception e)
            {
                LastError = new LastError(e);
            }
            // Null means failure, unlike an empty array, which means no matches.
            return null;
        }

        /// <summary>
        /// One dictionary is used for the whole recursion, so a referenced project that was already
        /// loaded is reused. projectUri is set only on success.
        /// </summary>
        public async Task<Project> GetProjectAsync(int id, bool loadImage = true, bool recursive = true)
        {
            var dict = new Dictionary<int, Project>();
            var project = await loadProjectAsync(id, loadImage, recursive, dict);
            if (project != null)
            {
                projectUri = new Uri(policy.WebApiUri, $"{policy.ApiVersion}/Projects/{id}");
            }
            return project;
        }

        /// <summary>
        /// Prepares the project for the current user, starts its background downloads without
        /// awaiting, then loads referenced module projects depth first.
        /// </summary>
        private async Task<Project> loadProjectAsync(int id, bool loadImage, bool recursive, Dictionary<int, Project> dict)
        {
            Project project = null;
            try
            {
                var response = await RequestAsync(RequestType.GET, $"/Projects/{id}");
                if (response.IsSuccessStatusCode)
                {
                    project = DeserializeFromStream<Project>(await response.Content.ReadAsStreamAsync());
                    project.IconList = IconList;
                    // The user name is passed here, unlike LoadProject from a stream or string,
                    // which passes null.
                    project.AfterDeserializeObject(LoginUserName, true);
                    project.InitHash();

                    if (loadImage)
                    {
                        LoadImagesAsync(project).ConfigureAwait(false);
                    }

                    if (recursive)
                    {
                        foreach (var module in project.Modules)
                        {
                            module.Parent = project;
                            if(module.ProjectValue > 0)
                            {
                                if (dict.ContainsKey(module.ProjectValue))
                                {
                                    module.Project = dict[module.ProjectValue];
                                }
                                else
                                {
                                    // A failed nested load leaves module.Project null and skips
                                    // its mappings. LastError keeps that failure, yet the parent
                                    // project is still returned.
                                    module.Project = await loadProjectAsync(module.ProjectValue, loadImage, recursive, dict);
                                    if(module.Project == null)
                                    {
                                        continue;
                                    }
                                    // Added only after loading, so a project is reused only once
                                    // its own load has finished.
                                    dict.Add(module.ProjectValue, module.Project);
                                }

                                foreach (var mapping in module.Mappings)
                                {
                                    // An asset is first looked up as a process and then as a
                                    // placement by the same id; the view is matched by name in the
                                    // parent project.
                                    mapping.Asset = module.Project.GetProcessById(mapping.AssetValue) ?? module.Project.GetPlacementsById(mapping.AssetValue);
                                    mapping.View = module.Parent.AssetViews.FirstOrDefault(x => x.Name == mapping.ViewValue);
                                }
                            }
                        }
                    }
                }
                else
                {
                    LastError = new LastError(response);
                }
            }
            catch (Exception e)
            {
                LastError = new LastError(e);
                project = null;
            }
            return project;
        }

        /// <summary>
        /// Downloads layout backgrounds one by one and skips failures without a trace. The bytes
        /// are then assigned together. If the project was unchanged before, its hash is reset, so
        /// downloaded images do not count as edits.
        /// </summary>
        private async Task LoadImagesAsync(Project project)
        {
            var dctImages = new Dictionary<Layout, byte[]>();
            foreach (var layout in project.Layouts.Where(x => x.Background != null))
            {
                var response = await RequestAsync(RequestType.GET, "/ImageDatas/" + layout.Background.Id.ToString());
                if (response.IsSuccessStatusCode)
                {
                    dctImages.Add(layout, await response.Content.ReadAsByteArrayAsync());
                }
            }

            if (dctImages.Count > 0)
            {
                var changed = project.IsChanged();
                foreach (var item in dctImages)
                {
                    item.Key.Background.Data = item.Value;
                }
                dctImages.Clear();
                if (!changed)
                {
                    project.InitHash();
                }
            }
        }

        /// <summary>
        /// Attaches the service icon list only to unsaved projects (no Id) and reports whether it
        /// did. A project with an Id is left as it is.
        /// </summary>
        public bool SetIconList(Project project)
        {
            if (project != null)
            {
                if (!project.Id.HasValue)
                {
                    project.IconList = IconList;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Sends the infos in one PUT and merges the reply into the lists as Updated. A 304 reply
        /// is stored in LastError as a warning, and null is returned.
        /// </summary>
        public async Task<ProjectInfo[]> UpdateProjectsAsync(ProjectInfo[] items)
        {
            try
            {
                var type = RequestType.PUT;
                var url = "/Projects";

                var json = JsonConvert.SerializeObject(items);

                var content = new StringContent(json, Encoding.UTF8, "application/json");

                var response = await RequestAsync(type, url, content);
                if (response.IsSuccessStatusCode)
                {
                    var str = await response.Content.ReadAsStreamAsync();
                    var res = DeserializeFromStream<ProjectInfo[]>(str);
                    UpdateProjectList(ChangedMode.Updated, res);
                    return res;
                }
                LastError = new LastError(response);

                if (response.StatusCode == HttpStatusCode.NotModified)
                {
                    LastError.IsWarning = true;
                }
            }
            catch (Exception e)
            {
                LastError = new LastError(e);
            }
            return null;
        }
        public async Task<bool> UpdateAsync(Project project, bool asNew = false)
        {
            return await updateAsync(project, asNew) != null;
        }

        /// <summary>
        /// Saves changed module projects first, copying back the Id and name the server returns. It
        /// then checks the rules below and sends JSON only when the project has changed.
        /// </summary>
        private async Task<Project> updateAsync(Project project, bool asNew = false)
        {
            foreach (var module in project.Modules.Where(x => x.Project != null && x.Project.IsChanged()))
            {
                var newProject = await updateAsync(module.Project);
                if (newProject == null)
                {
                    // A warning means nothing needed saving, for example 304, so the parent save
                    // goes on; any other nested error stops the save.
                    if (!LastError.IsWarning)
                    {
                        return null;
                    }
                    continue;
                }
                if (module.Project.Id == null)
                {
                    module.Project.Id = newProject.Id;
                }
                if (module.Project.Name != newProject.Name)
                {
                    module.Project.Name = newProject.Name;     //Update name only.
                }
            }

            // Someone other than the owner may change Access only when saving the project as a new
            // copy.
            if (!asNew && project.Owner != null && project.Owner != LoginUserName && project.AccessOrg != project.Access)
            {
                LastError = new LastError(project.Name + ": Only the project owner can change the Access property.");
                return null;
            }

            // A project holding an icon list other than this service's own is refused; a null list
            // is allowed.
            if (project.IconList != null && !project.IconList.Equals(IconList))
            {
                LastError = new LastError(project.Name + ": This project has invalid icon data.");
                return null;
            }

            // Null means no changes, which leads to the 304 warning at the end.
            var json = project.GetJsonIfChanged(asNew);

            if (json != null)
            {
                try
                {
                    RequestType type = RequestType.POST;
                    var url = "/Projects";
                    // A new project or asNew is POSTed to /Projects; otherwise PUT is used on
                    // /Projects/{id}.
                    if (!asNew)
                    {
                        if (project.Id.HasValue)
                        {
                            type = RequestType.PUT;
                            url += string.Format("/{0}", project.Id.Value);
                        }
                    }

                    HttpContent content;
                    // The threshold counts characters, not bytes. The GZipStream must be disposed
                    // before the stream is rewound, because disposing writes its last block;
                    // leaveOpen keeps the MemoryStream usable afterwards.
                    if(json.Length >= 4096000)
                    {
                        var bytes = Encoding.UTF8.GetBytes(json);
                        var ms = new MemoryStream();
                        using (var gzip = new GZipStream(ms, CompressionMode.Compress, true))
                        {
                            gzip.Write(bytes, 0, bytes.Length);
                        }
                        ms.Position = 0;
                        content = new StreamContent(ms);
                        content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                        content.Headers.ContentEncoding.Add("gzip");
                    }
                    else
                    {
                        content = new StringContent(json, Encoding.UTF8, "application/json");
                    }

                    var response = await RequestAsync(type, url, content);
                    if (response.IsSuccessStatusCode)
                    {
                        var str = await response.Content.ReadAsStreamAsync();
                        // The server copy is merged into the caller's project and set as the new
                        // hash baseline. The lists are updated as Created for POST and Updated for
                        // PUT.
                        project.Adapt(DeserializeFromStream<Project>(str));
                        project.InitHash();
                        projectUri = new Uri(policy.WebApiUri, $"{policy.ApiVersion}/Projects/{project.Id}");

                        var mode = (type == RequestType.POST) ? ChangedMode.Created : ChangedMode.Updated;
                        UpdateProjectList(mode, new[] { new ProjectInfo(project, LoginUserName) });
                        return project;
                    }
                    LastError = new LastError(response);

                    if (response.StatusCode == HttpStatusCode.NotModified)
                    {
                        LastError.IsWarning = true;
                    }
                }
                catch (Exception e)
                {
                    LastError = new LastError(e);
                }
            }
            else
            {
                // With nothing to send, a 304 warning is recorded; UpdateAsync then reports false.
                LastError = new LastError(new HttpResponseMessage(HttpStatusCode.NotModified)) { IsWarning = true };
            }
            return null;
        }

        /// <summary>
        /// After a successful DELETE the item is removed locally as if a Deleted push had arrived.
        /// </summary>
        public async Task<bool> DeleteAsync(ProjectInfo info)
        {
            try
            {
                var response = await RequestAsync(RequestType.DELETE, string.Format("/Projects/{0}", info.Id));
                if (!response.IsSuccessStatusCode)
                {
                    LastError = new LastError(response);
                }
                else
                {
                    UpdateProjectList(ChangedMode.Deleted, new[] { info });
                }
                return response.IsSuccessStatusCode;
            }
            catch (Exception e)
            {
                LastError = new LastError(e);
            }
            return false;
        }

        [Obsolete]
        public async Task<bool> DeleteAsync(Project project)
        {
            // An unsaved project has no server copy, so it is refused with LastError.
            if (project.Id != null)
            {
                return await DeleteAsync(new ProjectInfo(project, LoginUserName));
            }
            else
            {
                LastError = new LastError("This project has not saved");
                return false;
            }
        }

        /// <summary>
        /// The stream is posted as it is to the import endpoint. The returned projects get IsOwner
        /// and are added to the lists as Created.
        /// </summary>
        public async Task<ProjectInfo[]> Import(Stream stream)
        {
            try
            {
                var content = new StreamContent(stream);
                var response = await RequestAsync(RequestType.POST, "/Projects/Import", content);
                if (response.IsSuccessStatusCode)
                {
                    var result = JsonConvert.DeserializeObject<ProjectInfo[]>(await response.Content.ReadAsStringAsync());

                    foreach(var item in result)
                    {
                        item.IsOwner = (item.Owner == LoginUserName);
                    }
                    UpdateProjectList(ChangedMode.Created, result);
                    return result;
                }
                else
                {
                    LastError = new LastError(response);
                }
            }
            catch (Exception e)
            {
                LastError = new LastError(e);
            }
            return null;
        }

        public async Task<Stream> Export(ProjectInfo[] info)
        {
            try
            {
                // Ids are joined into the path; for example, ids 3 and 7 give
                // "/Projects/Export/3,7".
                var ids = string.Join(",", info.Select(x => x.Id));
                var response = await RequestAsync(RequestType.GET, "/Projects/Export/" + ids);
                if (response.IsSuccessStatusCode)
                {
                    // The caller owns the returned response stream.
                    return await response.Content.ReadAsStreamAsync();
                }
                else
                {
                    LastError = new LastError(response);
                }
            }
            catch (Exception e)
            {
                LastError = new LastError(e);
            }
            return null;
        }

        /// <summary>
        /// The file version of this assembly, read through reflection on every request. First()
        /// throws InvalidOperationException if the attribute is absent.
        /// </summary>
        private static string SDK_VERSION
        {
            get
            {
                return (typeof(GDFService).GetTypeInfo().Assembly.GetCustomAttributes(typeof(AssemblyFileVersionAttribute), true).First() as AssemblyFileVersionAttribute).Version;
            }
        }

        /// <summary>
        /// Connection state shared by a service and its CreateNew copies. Execute also uses it as
        /// the lock object for creating the semaphore.
        /// </summary>
        internal sealed class RuntimePolicy
        {
            internal AuthenticationToken Token;
            internal Uri WebApiUri;
            internal string ApiVersion;
            internal string ApiKey;

            /// <summary>
            /// Set to feature when the location server returns a token; RefreshAuthAsync sends it
            /// as guid.
            /// </summary>
            internal string AuthUUID;

            internal UserProfile Profile = new UserProfile();

            internal string RefreshTokenOption => Token?.Refresh_token;

            internal void DeserializeToken()
            {
            }

            /// <summary>
            /// Uses a one-off HttpClient with the policy timeout. It expects JSON with uri, version
            /// and key, and optionally token.
            /// </summary>
            internal async Task UpdateAsync(Uri locationUri, string service, string feature)
            {
                // Counts as a GUID when it is 36 characters long and splits into five parts on
                // '-', as in the 8-4-4-4-12 form. Only then is it sent as X-UUID.
                var IsGUID = feature?.Length == 36 && feature?.Split(new[] { '-' }).Length == 5; 

                using (var handler = new HttpClientHandler())
                using (var client = new HttpClient(handler))
                {
                    client.Timeout = RequestTimeout;
                    try
                    {
                        client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
                        client.DefaultRequestHeaders.Add("X-TaldaZaSDK", SDK_VERSION);
                        if (!string.IsNullOrEmpty(service))
                        {
                            client.DefaultRequestHeaders.Add("X-Service", service);
                        }
                        if (IsGUID)
                        {
                            client.DefaultRequestHeaders.Add("X-UUID", feature);
                        }
                        client.DefaultRequestHeaders.Add("X-Domain", Models.ExtensionMethods.FriendlyName);
                        var response = await client.GetStringAsync(locationUri);
                        if (!string.IsNullOrEmpty(response))
                        {
                            dynamic data = JsonConvert.DeserializeObject(response);
                            string uri = (string)data.uri;
                            if (!uri.EndsWith("/"))
                            {
                                uri += "/";
                            }
                            // An unusable uri leaves every field unset, with no error raised.
                            if (Uri.TryCreate(uri, UriKind.Absolute, out Uri res))
                            {
                                WebApiUri = res;
                                ApiVersion = (string)data.version;
                                ApiKey = (string)data.key;

                                // A token from the server wins; otherwise a non-empty feature,
                                // GUID or not, becomes the bearer access token.
                                if (data.token != null)
                                {
                                    AuthUUID = feature;
                                    Token = JsonConvert.DeserializeObject<AuthenticationToken>(data.token.ToString());
                                }
                                else if (!string.IsNullOrEmpty(feature))
                                {
                                    Token = new AuthenticationToken { Token_type = "bearer", Access_token = feature };
                                }
                            }
                        }
                        else
                        {
                            throw new NotSupportedException("No response from the location server.");
                        }
                    }
                    catch (Exception ex)
                    {
                        // Every failure, including the empty-response case, is rethrown as
                        // NotSupportedException with the original as inner exception.
                        throw new NotSupportedException("Failed to connect the location server.", ex);
                    }
                }
            }

            /// <summary>
            /// Only the token is cleared; the endpoint, version, key and AuthUUID stay, so the next
            /// LoginAsync needs no new lookup.
            /// </summary>
            internal void Clear()
            {
                Token = null;
            }

            /// <summary>
            /// 0 disables the semaphore in Execute; 1 also turns on the per-project renderer cache.
            /// </summary>
            internal int MaxThreadsOfReactor = 1;
            /// <summary>
            /// A named semaphore is shared with other processes that open the same name, so the
            /// thread limit can apply across them.
            /// </summary>
            internal string SemaphoreName = "sem_reactor";
            internal TimeSpan RequestTimeout = TimeSpan.FromSeconds(120);
        }

        /// <summary>
        /// The JSON shape of the token reply. The dotted ".issued" and ".expires" keys are mapped
        /// through JsonProperty.
        /// </summary>
        internal sealed class AuthenticationToken
        {
            public string Access_token { get; set; }
            public string Token_type { get; set; }
            public int Expires_in { get; set; }
            public string UserName { get; set; }
            [JsonProperty(PropertyName = ".issued")] public DateTime Issued { get; set; }
            [JsonProperty(PropertyName = ".expires")] public DateTime Expires { get; set; }
            public string Scope { get; set; }
            public string Api1_uri { get; set; }
            public long Valid_until { get; set; }
            public long Product_expired { get; set; }
            public string Refresh_token { get; set; }
            public UserProfile User { get; set; }

            internal string ToRawString()
            {
                return Access_token;
            }
        }

        internal sealed class UserProfile
        {
            public string UniqueId { get; set; }
            public string Scope { get; set; }
            public UserRole Role { get; set; }
            public int? MainProjectId { get; set; }
            public string MainProjectContact { get; set; }
        }

        /// <summary>
        /// True only when the AppDomain name is exactly "ReactorController".
        /// </summary>
        internal bool IsReactorController
        {
            get
            {
                return Models.ExtensionMethods.FriendlyName == "ReactorController";
            }
        }

        public PVDOService PVDO;
        public ReactorService ReactorService;
        /// <summary>
        /// Created on first use in Execute with MaxThreadsOfReactor slots.
        /// </summary>
        private Semaphore pool;

        /// <summary>
        /// Static, so cached renderers keyed by project Id are shared by every GDFService in the
        /// process; ClearCache empties it for all of them.
        /// </summary>
        private static Dictionary<int, GDRService> _instances = new Dictionary<int, GDRService>() { };
        /// <summary>
        /// Builds a new handler and client per call. LOGIN posts to "Token" without headers; any
        /// other type needs a token or throws. The version is prefixed to the path; for example,
        /// "v1" + "/Projects/5" gives "v1/Projects/5" relative to WebApiUri.
        /// </summary>
        internal async Task<HttpResponseMessage> RequestAsync(RequestType requestType, string uri, HttpContent content = null)
        {
            using (var handler = new HttpClientHandler())
            {
                // Automatic decompression is turned on only when the request body itself is gzip.
                if (content != null && content.Headers.ContentEncoding.Contains("gzip"))
                {
                    handler.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                }
                using (var client = new HttpClient(handler) { BaseAddress = policy.WebApiUri, Timeout = policy.RequestTimeout })
                {
                    if (requestType == RequestType.LOGIN)
                    {
                        return await client.PostAsync("Token", content);
                    }
                    if (policy.Token == null)
                    {
                        throw new Exception("Unauthorized");
                    }

                    client.DefaultRequestHeaders.Accept.Clear();
                    client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
                    client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(policy.Token.Token_type, policy.Token.Access_token);
                    client.DefaultRequestHeaders.Add("X-TaldaZaSDK", SDK_VERSION);
                    client.DefaultRequestHeaders.Add("X-API-KEY", policy.ApiKey);
                    client.DefaultRequestHeaders.Add("X-Domain", Models.ExtensionMethods.FriendlyName);
                    client.DefaultRequestHeaders.AcceptEncoding.Add(new StringWithQualityHeaderValue("gzip"));

                    uri = policy.ApiVersion + uri;
                    var response = requestType == RequestType.GET ? await client.GetAsync(uri).ConfigureAwait(false)
                                 : requestType == RequestType.DELETE ? await client.DeleteAsync(uri).ConfigureAwait(false)
                                 : requestType == RequestType.PUT ? await client.PutAsync(uri, content).ConfigureAwait(false)
                                 : await client.PostAsync(uri, content).ConfigureAwait(false);

                    // A response still marked gzip is decompressed by hand into memory and given
                    // new StreamContent. Headers are copied over except Expires and those that
                    // conflict, and errors from adding a header are ignored.
                    if (response.Content?.Headers.ContentEncoding.Contains("gzip") ?? false)
                    {
                        var stream = new MemoryStream();
                        using (var fileStream = new MemoryStream(await response.Content.ReadAsByteArrayAsync()))
                        {
                            using (var gzip = new GZipStream(fileStream, CompressionMode.Decompress, true))
                            {
                                gzip.CopyTo(stream);
                            }
                        }
                        stream.Position = 0;
                        var newContent = new StreamContent(stream);

                        foreach(var header in response.Content.Headers)
                        {
                            try
                            {
                                // A header already on the new content is kept as it is when any of
                                // its values differs from an original value.
                                if(newContent.Headers.Contains(header.Key) && newContent.Headers.GetValues(header.Key).Any(target => header.Value.Any(original => original != target)))
                                {
                                    continue;
                                }
                                if (header.Key == "Expires")
                                {
                                    continue;
                                }
                                newContent.Headers.Add(header.Key, header.Value);
                            }
                            catch
                            {

                            }
                        }

                        response.Content = newContent;
                    }

                    return response;
                }
            }
        }

        /// <summary>
        /// Drops every cached renderer, since the cache is static.
        /// </summary>
        public void ClearCache()
        {
            lock (_instances)
            {
                _instances.Clear();
            }
        }

        /// <summary>
        /// Picks a renderer, sets the seed, waits for a slot, renders the project or its patched
        /// copy, and releases the slot. Errors are written to the result status and to LastError.
        /// </summary>
        private void Execute(RenderingResult result, Project baseProject, string jsonPatchDoc = null)
        {
            var newInstance = false;

            GDRService svr;
            // A renderer is cached per project Id only in single-thread mode and only for saved
            // projects; every other case gets a new one.
            if (baseProject.Id != null && policy.MaxThreadsOfReactor == 1)
            {
                lock (_instances)
                {
                    if (!_instances.ContainsKey(baseProject.Id.Value))
                    {
                        _instances.Add(baseProject.Id.Value, new GDRService());
                        newInstance = true;
                    }
                    svr = _instances[baseProject.Id.Value];
                }
            }
            else
            {
                svr = new GDRService();
                newInstance = true;
            }
            // Uses the project's seed when given, otherwise the clock ticks modulo int.MaxValue;
            // for example, ticks of 10 give a seed of 10.
            result.SetSeed(baseProject.RenderingCondition.RenderingParameters?.Seed ?? (int)(DateTime.Now.Ticks % int.MaxValue));

            if (policy.MaxThreadsOfReactor > 0)
            {
                // Locked so that the pool is created only once. If the named semaphore cannot be
                // created, an unnamed one local to this process is used instead.
                lock (policy)
                {
                    if (pool == null)
                    {
                        try { pool = new Semaphore(policy.MaxThreadsOfReactor, policy.MaxThreadsOfReactor, policy.SemaphoreName); } catch { pool = new Semaphore(policy.MaxThreadsOfReactor, policy.MaxThreadsOfReactor); }
                    }
                }
                // Tries for a slot without waiting. When none is free it reports Waiting with
                // progress 0 and then blocks until one is released.
                if (!pool.WaitOne(0))
                {
                    result.RunningStatus = RunningStatus.Waiting;
                    result.NotifyMessageReceived(0);
                    pool.WaitOne();
                }
            }

            // Cancellation is checked only after the slot has been taken.
            if (!result.cts.Token.IsCancellationRequested)
            {
                Project project = null;
                try
                {
                    if (jsonPatchDoc != null)
                    {
                        project = baseProject.Patch(jsonPatchDoc, true);
                    }
                    else
                    {
                        // Without a patch, the project is handed over only to a new renderer or
                        // when its hash has changed; otherwise project is still null when passed
                        // to the renderer.
                        var updated = baseProject.UpdateHashLast();
                        if (newInstance || updated)
                        {
                            project = baseProject;
                        }
                    }
                    result.RunningStatus = RunningStatus.Rendering;
                    result.NotifyMessageReceived(0.0);
                    // Forwards renderer progress to the result. It is removed in finally, so a
                    // cached renderer keeps no reference to this result.
                    EventHandler<double> eventHandler = delegate (object s, double e)
                    {
                        result.NotifyMessageReceived(e);
                    };
                    svr.MessageReceived += eventHandler;
                    try
                    {
                        var time = svr.Execute(project, result.cts.Token, ref result);
                        // The renderer's return value is reported as the final progress value.
                        result.NotifyMessageReceived(time);
                    }
                    finally
                    {
                        svr.MessageReceived -= eventHandler;
                    }
                }
                catch(Exception e)
                {
                    result.RunningStatus = RunningStatus.Error;
                    LastError = new LastError(e);
                }
            }
            else
            {
                result.RunningStatus = RunningStatus.Canceled;
            }

            // Release mirrors the earlier acquire only while MaxThreadsOfReactor stays above 0, so
            // that value must not change during a render.
            if (policy.MaxThreadsOfReactor > 0)
            {
                pool.Release();
            }
        }

        /// <summary>
        /// Runs Execute on the thread pool because it may block on the semaphore. Errors during
        /// rendering are recorded rather than thrown, and a null result throws before anything
        /// starts.
        /// </summary>
        public async Task ExecRenderingAsync(RenderingResult result, Project baseProject, string jsonPatchDoc = null)
        {
            if (result == null)
            {
                throw new Exception("RenderingResult should not be null.");
            }

            await Task.Run(() => { Execute(result, baseProject, jsonPatchDoc); });
        }

        /// <summary>
        /// Writes the result log to the stream in the given mode, returning false and setting
        /// LastError if the write throws.
        /// </summary>
        public async Task<bool> WriteRenderingLogAsync(Stream stream, RenderingResult result, LogMode mode)
        {
            try
            {
                return await result.WriteLogAsync(stream, mode);
            }
            catch (Exception e)
            {
                LastError = new LastError(e);
                return false;
            }
        }
    }
}
