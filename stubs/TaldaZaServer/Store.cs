// The stand-in web API's memory: users (from the users file), the tokens it issued, projects,
// background images and PVDO job records. Part of the stand-in server, not the real service.
using System.Security.Cryptography;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

public sealed class User
{
    public string Name { get; set; }
    public string Password { get; set; }
    public string Guid { get; set; }
    public string Role { get; set; }
    public int[] Pvads { get; set; } = new int[0];
    public int? ProjectId { get; set; }
    public string ProjectContact { get; set; }
}

public sealed class Store
{
    const int Denied = 0, ReadWrite = 2;
    const int Lifetime = 24 * 3600;

    readonly object gate = new object();
    readonly List<User> users;
    readonly JObject agentModels;
    readonly JArray icons;
    readonly Dictionary<string, (User user, DateTime expires, bool refresh)> tokens = new();
    readonly SortedDictionary<int, JObject> projects = new();
    readonly Dictionary<int, byte[]> images = new();
    readonly Dictionary<int, JObject> jobs = new();
    int lastId, lastPartId, lastImageId, lastJobId;
    long lastTicks;

    // called with the change mode (0 created, 1 updated, 2 deleted), the project's info,
    // and whether others than its owner may see it, or saw it before the change
    public event Action<int, JObject, bool> ProjectChanged;

    public Store(string usersFile)
    {
        users = JsonConvert.DeserializeObject<List<User>>(File.ReadAllText(usersFile));
        agentModels = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "agentmodels.json")));
        icons = JArray.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "icons.json")));
    }

    public User FindUser(string name) => users.FirstOrDefault(x => x.Name == name);

    public User FindUserByGuid(string guid) => string.IsNullOrEmpty(guid) ? null : users.FirstOrDefault(x => x.Guid == guid);

    static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

    public JObject Issue(User user, string root)
    {
        var now = DateTime.UtcNow;
        var access = NewToken();
        var refresh = NewToken();
        lock (gate)
        {
            tokens[access] = (user, now.AddSeconds(Lifetime), false);
            tokens[refresh] = (user, now.AddDays(30), true);
        }
        return new JObject
        {
            ["access_token"] = access,
            ["token_type"] = "bearer",
            ["expires_in"] = Lifetime,
            ["refresh_token"] = refresh,
            ["userName"] = user.Name,
            [".issued"] = now,
            [".expires"] = now.AddSeconds(Lifetime),
            ["api1_uri"] = root,
            ["user"] = new JObject { ["uniqueId"] = user.Name, ["role"] = user.Role ?? "General" }
        };
    }

    public User Authenticate(string authorization)
    {
        var parts = (authorization ?? "").Split(' ', 2);
        if (parts.Length != 2 || !parts[0].Equals("bearer", StringComparison.OrdinalIgnoreCase))
            return null;
        return TokenUser(parts[1], false);
    }

    public User TokenUser(string token, bool refresh)
    {
        lock (gate)
            return token != null && tokens.TryGetValue(token, out var t) && t.refresh == refresh && t.expires > DateTime.UtcNow ? t.user : null;
    }

    public JArray AgentModels(string lang)
    {
        var key = (lang ?? "").Split('-')[0];
        return (JArray)(agentModels[key] ?? agentModels["en"]);
    }

    public JArray IconList() => new JArray(icons.Select(x => new JObject { ["Id"] = x["id"], ["Type"] = x["type"], ["Name"] = x["name"], ["Desc"] = x["desc"] }));

    public byte[] Icon(int type) => icons.FirstOrDefault(x => (int)x["type"] == type) is JToken icon ? Convert.FromBase64String((string)icon["data"]) : null;

    public byte[] Image(int id)
    {
        lock (gate) return images.TryGetValue(id, out var data) ? data : null;
    }

    long Now() => lastTicks = Math.Max(DateTime.UtcNow.Ticks, lastTicks + 1);

    static string Owner(JObject p) => (string)p["owner"];
    static int Access(JToken p) => (int?)p["access"] ?? Denied;
    static bool Visible(JObject p, User u) => Owner(p) == u.Name || Access(p) > Denied;
    static bool Writable(JObject p, User u) => Owner(p) == u.Name || Access(p) == ReadWrite;

    static JObject Info(JObject p) => new JObject
    {
        ["Id"] = p["id"], ["Name"] = p["name"], ["Desc"] = p["desc"], ["Owner"] = p["owner"], ["Access"] = Access(p),
        ["Updated"] = p["updated"], ["Created"] = p["created"], ["Version"] = p["version"],
        ["Extended"] = p["extended"] ?? new JObject(), ["Tags"] = p["tags"] ?? new JArray()
    };

    static IEnumerable<string> Tags(JObject p) => (p["tags"] as JArray)?.Select(x => (string)x) ?? Enumerable.Empty<string>();

    void Notify(int mode, JObject p, int before = Denied) => ProjectChanged?.Invoke(mode, Info(p), Math.Max(before, Access(p)) > Denied);

    public JObject Summary(User u)
    {
        lock (gate)
        {
            var visible = projects.Values.Where(p => Visible(p, u)).ToList();
            return new JObject
            {
                ["MyProjects"] = visible.Count(p => Owner(p) == u.Name),
                ["SharedByOthers"] = visible.Count(p => Owner(p) != u.Name),
                ["Tags"] = new JArray(visible.SelectMany(Tags).Distinct().OrderBy(x => x, StringComparer.Ordinal))
            };
        }
    }

    public JArray List(User u, string pattern, string[] tags, bool? shared, int? cntMax, long? last, long? last2)
    {
        lock (gate)
        {
            var found = projects.Values.Where(p => Visible(p, u)
                && (string.IsNullOrEmpty(pattern) || ((string)p["name"] ?? "").Contains(pattern, StringComparison.OrdinalIgnoreCase))
                && (tags == null || Tags(p).Intersect(tags).Any())).ToList();
            IEnumerable<JObject> Page(IEnumerable<JObject> items, long? before)
            {
                items = items.Where(p => before == null || (long)p["updated"] < before).OrderByDescending(p => (long)p["updated"]);
                return cntMax > 0 ? items.Take(cntMax.Value) : items;
            }
            var mine = shared == true ? Enumerable.Empty<JObject>() : Page(found.Where(p => Owner(p) == u.Name), last);
            var others = shared == false ? Enumerable.Empty<JObject>() : Page(found.Where(p => Owner(p) != u.Name), shared == true ? last : last2);
            return new JArray(mine.Concat(others).OrderByDescending(p => (long)p["updated"]).Select(Info));
        }
    }

    public (JToken, int, string) Get(User u, int id)
    {
        lock (gate)
            return projects.TryGetValue(id, out var p) && Visible(p, u) ? (p, 200, null) : (null, 404, $"Project {id} is not found.");
    }

    // the production processes and layouts, which the server gives ids
    static IEnumerable<JObject> Parts(JObject p) =>
        new[] { "productionProcesses", "layouts" }.SelectMany(k => (p[k] as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>());

    // Keeps inline background image data as stored images and gives ids to production processes and layouts.
    void Stamp(JObject p, bool isNew, long now)
    {
        foreach (var item in Parts(p))
        {
            if (item["id"] == null || isNew) item["id"] = ++lastPartId;
            item["updated"] = now;
        }
        foreach (var background in (p["layouts"] as JArray)?.Select(x => x["background"]).OfType<JObject>() ?? Enumerable.Empty<JObject>())
        {
            if (background["data"] is JValue data && data.Type == JTokenType.String)
            {
                images[++lastImageId] = Convert.FromBase64String((string)data);
                background["id"] = lastImageId;
                background.Remove("data");
            }
        }
    }

    JObject Add(User u, JObject p)
    {
        var now = Now();
        p["id"] = ++lastId;
        p["owner"] = u.Name;
        p["created"] = now;
        p["updated"] = now;
        p["version"] = "1";
        Stamp(p, true, now);
        projects[lastId] = p;
        return p;
    }

    public (JToken, int, string) Create(User u, JObject p)
    {
        if (p == null || string.IsNullOrWhiteSpace((string)p["name"])) return (null, 400, "A project with a name is expected.");
        lock (gate) Add(u, p);
        Notify(0, p);
        return (p, 200, null);
    }

    // the project without what the server sets, to see whether anything changed
    static JObject Content(JObject p)
    {
        var c = (JObject)p.DeepClone();
        foreach (var key in new[] { "id", "owner", "created", "updated", "version" }) c.Remove(key);
        foreach (var item in Parts(c))
        {
            item.Remove("id");
            item.Remove("updated");
        }
        return c;
    }

    public (JToken, int, string) Update(User u, int id, JObject p)
    {
        int before;
        lock (gate)
        {
            if (!projects.TryGetValue(id, out var stored) || !Visible(stored, u)) return (null, 404, $"Project {id} is not found.");
            if (!Writable(stored, u)) return (null, 403, "This project is not shared for writing.");
            if (p == null) return (null, 400, "A project is expected.");
            if (Owner(stored) != u.Name && Access(p) != Access(stored)) return (null, 403, "Only the project owner can change the Access property.");
            var hasImage = (p["layouts"] as JArray)?.Any(x => x["background"]?["data"] != null) == true;
            if (!hasImage && JToken.DeepEquals(Content(p), Content(stored))) return (null, 304, null);
            before = Access(stored);
            var now = Now();
            p["id"] = id;
            p["owner"] = stored["owner"];
            p["created"] = stored["created"];
            p["updated"] = now;
            p["version"] = (int.Parse((string)stored["version"]) + 1).ToString();
            Stamp(p, false, now);
            projects[id] = p;
        }
        Notify(1, p, before);
        return (p, 200, null);
    }

    public (JToken, int, string) UpdateInfos(User u, JArray items)
    {
        if (items == null) return (null, 400, "Project infos are expected.");
        var changed = new List<(JObject, int)>();
        var result = new JArray();
        lock (gate)
        {
            foreach (JObject info in items)
            {
                var id = (int?)info.GetValue("Id", StringComparison.OrdinalIgnoreCase) ?? 0;
                if (!projects.TryGetValue(id, out var stored) || !Visible(stored, u)) return (null, 404, $"Project {id} is not found.");
                if (!Writable(stored, u)) return (null, 403, "This project is not shared for writing.");
                var access = (int?)info.GetValue("Access", StringComparison.OrdinalIgnoreCase) ?? Access(stored);
                if (Owner(stored) != u.Name && access != Access(stored)) return (null, 403, "Only the project owner can change the Access property.");
            }
            foreach (JObject info in items)
            {
                var stored = projects[(int)info.GetValue("Id", StringComparison.OrdinalIgnoreCase)];
                var before = stored.DeepClone();
                stored["name"] = info.GetValue("Name", StringComparison.OrdinalIgnoreCase) ?? stored["name"];
                var desc = info.GetValue("Desc", StringComparison.OrdinalIgnoreCase);
                if (desc == null || desc.Type == JTokenType.Null) stored.Remove("desc"); else stored["desc"] = desc;
                stored["tags"] = info.GetValue("Tags", StringComparison.OrdinalIgnoreCase) ?? new JArray();
                stored["access"] = info.GetValue("Access", StringComparison.OrdinalIgnoreCase) ?? Access(stored);
                if (!JToken.DeepEquals(before, stored))
                {
                    stored["updated"] = Now();
                    stored["version"] = (int.Parse((string)stored["version"]) + 1).ToString();
                    changed.Add((stored, Access(before)));
                }
                result.Add(Info(stored));
            }
        }
        if (changed.Count == 0) return (null, 304, null);
        changed.ForEach(x => Notify(1, x.Item1, x.Item2));
        return (result, 200, null);
    }

    public (JToken, int, string) Delete(User u, int id)
    {
        JObject p;
        lock (gate)
        {
            if (!projects.TryGetValue(id, out p) || !Visible(p, u)) return (null, 404, $"Project {id} is not found.");
            if (Owner(p) != u.Name) return (null, 403, "Only the project owner can delete the project.");
            projects.Remove(id);
        }
        Notify(2, p);
        return (new JObject(), 200, null);
    }

    public (JToken, int, string) Export(User u, string ids)
    {
        var list = new JArray();
        lock (gate)
        {
            foreach (var part in ids.Split(','))
            {
                if (!int.TryParse(part, out var id) || !projects.TryGetValue(id, out var p) || !Visible(p, u)) return (null, 404, $"Project {part} is not found.");
                list.Add(p.DeepClone());
            }
        }
        return (list, 200, null);
    }

    public (JToken, int, string) Import(User u, JToken body)
    {
        var items = body as JArray ?? (body is JObject one ? new JArray(one) : null);
        if (items == null || items.Any(x => !(x is JObject) || string.IsNullOrWhiteSpace((string)x["name"]))) return (null, 400, "Exported projects are expected.");
        var added = new List<JObject>();
        lock (gate)
        {
            foreach (JObject p in items)
                added.Add(Add(u, (JObject)p.DeepClone()));
        }
        added.ForEach(p => Notify(0, p));
        return (new JArray(added.Select(Info)), 200, null);
    }

    public (JObject, int, string) StartJob(User u, int projectId, JToken data)
    {
        lock (gate)
        {
            if (!projects.TryGetValue(projectId, out var p) || !Visible(p, u)) return (null, 404, $"Project {projectId} is not found.");
            var job = new JObject { ["id"] = ++lastJobId, ["projectId"] = projectId, ["owner"] = u.Name, ["state"] = "Queued", ["data"] = data };
            jobs[lastJobId] = job;
            return (job, 200, null);
        }
    }

    public (JToken, int, string) Job(User u, int id, bool cancel)
    {
        lock (gate)
        {
            if (!jobs.TryGetValue(id, out var job) || (string)job["owner"] != u.Name) return (null, 404, $"Job {id} is not found.");
            if (cancel) job["state"] = "Canceled";
            return (job, 200, null);
        }
    }
}
