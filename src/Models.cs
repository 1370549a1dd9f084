/*
 * Holds the field-only shapes of the site's replies. System.Text.Json fills them through
 * Api.JsonOpts, whose IncludeFields and case-insensitive matching let the snake_case field names
 * stand for reply keys. PollData and its item types come straight from the app-poll reply, while
 * LoginResult, UserPayload and TwofaPinResult are filled key by key in Api.
 */
using System.Collections.Generic;

namespace FendeNia;

public class LoginResult
{
    public string token;
    public UserPayload user;
    public bool two_factor;
    public string twofa_token;
    public string mode;
    public string error;
}

public class UserPayload
{
    /// <summary>
    /// Login's manual copy never sets id, minecraft_nick or balance, so they stay 0 or null.
    /// </summary>
    public int id;
    public string username;
    public string minecraft_nick;
    public int balance;
    public bool is_admin;
    public bool is_tech;
    public string rank;
}

public class PollData
{
    public bool ok;
    public bool is_owner;
    public string username;
    /// <summary>
    /// Initializers give empty lists when a key is absent, but a key sent as JSON null replaces
    /// them with null.
    /// </summary>
    public Status status = new Status();
    public List<OnlinePlayer> online = new();
    public List<Fa2Item> fa2 = new();
    public List<LoginAlert> login_alerts = new();
    public List<DepositItem> deposits = new();
    public List<OrderItem> orders = new();
    public List<TicketItem> tickets = new();
}
public class Status { public bool online; public int players; public int max; }
/// <summary>
/// A string or fractional number in an int field makes deserialization throw, which Poll turns into
/// null.
/// </summary>
public class OnlinePlayer { public string nick; public string group; public string world; public int sec; public int hp; public int ping; }
public class Fa2Item { public int id; public string mc_nick; public string created_at; }
public class LoginAlert { public int id; public string device; public string ip; public string geo; public string created_at; }
public class DepositItem { public int id; public string username; public int amount; public string created_at; }
public class OrderItem { public int id; public string minecraft_nick; public int total; public string status; public string created_at; }
public class TicketItem { public int id; public string username; public string subject; public string updated_at; }

public class TwofaPinResult
{
    public string error;
    public string debug_code;
}
