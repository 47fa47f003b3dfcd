/*
 * The stand-in's accounts: each address's calendars and task lists, read once from the data file, and the access
 * tokens that name them, read from the token folder again whenever a request bears a token not yet known.
 */
using System.Text.Json.Nodes;

namespace GoogleStandIn;

public sealed class Accounts
{
    private readonly string m_tokenFolder;
    private readonly JsonObject m_data;
    private readonly Dictionary<string, Account> m_accounts = new(StringComparer.OrdinalIgnoreCase);
    private Dictionary<string, string> m_addressOfToken = new(StringComparer.Ordinal);

    public Accounts(string tokenFolder, string? dataFile)
    {
        m_tokenFolder = tokenFolder;
        m_data = dataFile is null ? [] : JsonNode.Parse(File.ReadAllText(dataFile))!.AsObject();
    }

    public Account? ByToken(string token)
    {
        lock (m_accounts)
        {
            if (!m_addressOfToken.ContainsKey(token))
            {
                m_addressOfToken = Directory.EnumerateFiles(m_tokenFolder, "*.json")
                    .Select(file => (Address: Path.GetFileNameWithoutExtension(file),
                        Token: JsonNode.Parse(File.ReadAllText(file))?["access_token"]?.GetValue<string>()))
                    .Where(pair => pair.Token is not null)
                    .ToDictionary(pair => pair.Token!, pair => pair.Address, StringComparer.Ordinal);
            }
            if (!m_addressOfToken.TryGetValue(token, out var address))
            {
                return null;
            }
            if (!m_accounts.TryGetValue(address, out var account))
            {
                var data = m_data.FirstOrDefault(p => string.Equals(p.Key, address, StringComparison.OrdinalIgnoreCase)).Value;
                m_accounts[address] = account = new Account(address, data?.AsObject());
            }
            return account;
        }
    }
}

public sealed class Account
{
    public Account(string address, JsonObject? data)
    {
        Address = address;
        foreach (var entry in data?["calendars"]?.AsArray() ?? [])
        {
            Calendars.Add(new CalendarStore(this, entry!.AsObject()));
        }
        foreach (var list in data?["taskLists"]?.AsArray() ?? [])
        {
            TaskLists.Add(new TaskStore(this, list!.AsObject()));
        }
        if (Calendars.Count == 0)
        {
            Calendars.Add(new CalendarStore(this, new JsonObject { ["id"] = address, ["summary"] = address, ["primary"] = true }));
        }
        if (TaskLists.Count == 0)
        {
            TaskLists.Add(new TaskStore(this, new JsonObject { ["title"] = "My Tasks" }));
        }
    }

    public string Address { get; }
    public SemaphoreSlim Gate { get; } = new(1, 1);
    public List<CalendarStore> Calendars { get; } = [];
    public List<TaskStore> TaskLists { get; } = [];

    /// <summary>How many changes the account has seen; every change is stamped with the count after it.</summary>
    public long Changes { get; private set; }

    public long NextChange() => ++Changes;

    /// <summary>"primary" names the primary calendar, as at Google.</summary>
    public CalendarStore? Calendar(string id) =>
        Calendars.FirstOrDefault(c => id == "primary" ? c.IsPrimary : c.Id == id);

    /// <summary>"@default" names the first task list, as at Google.</summary>
    public TaskStore? TaskList(string id) => id == "@default" ? TaskLists.FirstOrDefault() : TaskLists.FirstOrDefault(l => l.Id == id);
}
