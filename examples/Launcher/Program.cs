// The phone's part and no more: it gives the app a home folder, starts MainApplication and the
// MainLauncher activity on the Android stand-in, prints the screen after every step, and reads
// taps and typing from standard input (see README).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Android;
using Android.App;
using Android.Gms.Maps;
using Android.Runtime;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using AndroidX.AppCompat.App;
using EltaTo.Droid;
using Firebase.Messaging;
using Xamarin.Essentials;

// ELTATO_HOME chooses the device folder. Without it, a device folder beside the program is used,
// and Documents and tmp are created inside it if missing.
var home = Environment.GetEnvironmentVariable("ELTATO_HOME") ?? Path.Combine(AppContext.BaseDirectory, "device");
Directory.CreateDirectory(Path.Combine(home, "Documents"));
Directory.CreateDirectory(Path.Combine(home, "tmp"));
// On Unix-like systems .NET takes the home and temp paths from HOME and TMPDIR. Pointing both into
// the device folder keeps files the app writes there between runs.
Environment.SetEnvironmentVariable("HOME", home);
Environment.SetEnvironmentVariable("TMPDIR", Path.Combine(home, "tmp"));

Phone.Output += line => Console.WriteLine(line);
Phone.Start(new MainApplication(IntPtr.Zero, JniHandleOwnership.DoNotTransfer));
// The first screen is printed only after Phone.Settle returns.
Phone.Settle();
Print();

string line;
while ((line = Console.ReadLine()) != null)
{
    // Splits into at most three words, so the last one keeps its spaces: "text searchText heart
    // rate" gives text, searchText and "heart rate".
    var words = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
    // Blank lines are skipped without an echo or a reprint.
    if (words.Length == 0) continue;
    if (words[0] == "quit") break;
    Console.WriteLine("> " + line.Trim());
    try
    {
        string result = null;
        Phone.Run(() => result = Do(words));
        if (result != null) Console.WriteLine(result);
    }
    catch (Exception e)
    {
        // Failures are printed and the loop goes on. An inner exception's message is preferred, so
        // a wrapped failure shows its cause.
        Console.WriteLine("[error] " + (e.InnerException ?? e).Message);
    }
    // Settle and Print also run after a failed command, so the printout shows whatever the command
    // changed before it threw.
    Phone.Settle();
    Print();
}

// A missing argument throws, which the loop prints as "[error] missing argument".
static string Arg(string[] words, int index) => words.Length > index ? words[index] : throw new ArgumentException("missing argument");

static string Do(string[] words)
{
    var activity = Phone.Current;
    switch (words[0])
    {
        case "tap":
            // With a row number, as in "tap btnDelete 2", the id is looked up inside that list
            // row; otherwise it is looked up on the whole screen. A false PerformClick is reported
            // as "nothing happens".
            var target = words.Length > 2 ? RowView(Arg(words, 1), int.Parse(words[2])) : Find<View>(Arg(words, 1));
            return target.PerformClick() ? null : "nothing happens";
        case "text":
        case "type":
            // The words after the command are rejoined and split once, so the first is the box id
            // and the rest is the text. The id "dialog" means the open dialog's first edit box,
            // and with no text the box is cleared.
            var rest = string.Join(" ", words.Skip(1)).Split(' ', 2);
            var box = rest[0] == "dialog" ? Dialog().View.FindAll<EditText>().First() : Find<TextView>(rest[0]);
            box.Text = rest.Length > 1 ? rest[1] : "";
            // type also fires the editor action, as the keyboard's action key would. That is what
            // submits a search on the home screen or a PIN on the lock screen.
            if (words[0] == "type") box.OnEditorAction();
            return null;
        case "item":
            var id = Arg(words, 1);
            var position = int.Parse(Arg(words, 2));
            var owner = Find<View>(id);
            // An autocomplete box picks from its suggestions. Other lists are clicked through the
            // row view at that position, and the position is also passed as the row id.
            var ok = owner is AutoCompleteTextView search ? search.PerformItemClick(position)
                : ((AdapterView)owner).PerformItemClick(((AdapterView)owner).GetRow(position), position, position);
            return ok ? null : "nothing happens";
        case "menu":
            // "home" maps to Android's up button id. Any other name is looked up as an Id
            // resource.
            var menuId = Arg(words, 1) == "home" ? Android.Resource.Id.Home : Phone.IdOf("Id", Arg(words, 1));
            activity.SelectMenuItem(menuId);
            return null;
        case "dialog":
            return Dialog().Tap(Arg(words, 1)) ? null : "no such button";
        case "back":
            // With a dialog open, back only dismisses it, and only when it is cancelable. The
            // activity never gets that back press.
            if (Phone.Dialog != null)
            {
                if (Phone.Dialog.Cancelable) Phone.Dialog = null;
                return null;
            }
            activity.PressBack();
            return null;
        case "offline":
            // These commands only change the network access that the app reads through
            // Xamarin.Essentials Connectivity.
            Connectivity.NetworkAccess = NetworkAccess.None;
            return null;
        case "online":
            Connectivity.NetworkAccess = NetworkAccess.Internet;
            return null;
        case "link":
            WebView().ClickLink(Arg(words, 1));
            return null;
        case "js":
            var bridge = WebView();
            // Calls the first registered JavaScript interface with the named method and an
            // optional argument. The argument is the third word, so it may contain spaces.
            bridge.CallInterface(bridge.JavascriptInterfaces.Keys.First(), Arg(words, 1), words.Length > 2 ? words[2] : null);
            return null;
        case "memory":
            activity.SendTrimMemory(TrimMemory.RunningLow);
            return null;
        case "map":
            var point = Arg(words, 1).Split(',');
            Map().Tap(double.Parse(point[0], CultureInfo.InvariantCulture), double.Parse(point[1], CultureInfo.InvariantCulture));
            return null;
        case "marker":
            var map = Map();
            map.TapMarker(map.Markers[int.Parse(Arg(words, 1))]);
            return null;
        case "push":
            // Fields are separated by |, so "news|Title|Body|/page|More" sends to /topics/news
            // with title Title, body Body, url=/page and summary=More. An empty or absent url or
            // summary is left out of the data, and a missing title or body is null.
            var parts = string.Join(" ", words.Skip(1)).Split('|');
            var data = new Dictionary<string, string>();
            if (parts.Length > 3 && parts[3] != "") data["url"] = parts[3];
            if (parts.Length > 4 && parts[4] != "") data["summary"] = parts[4];
            FirebaseMessaging.Deliver(new RemoteMessage("/topics/" + parts[0], parts.ElementAtOrDefault(1), parts.ElementAtOrDefault(2), data));
            return null;
        case "token":
            FirebaseMessaging.RefreshToken(Arg(words, 1));
            return null;
        case "signin":
            // The user the site's sign-in will know: the sign-in stand-in answers with the site's
            // response page, and that page's response sets the user's session cookie.
            var session = Arg(words, 1);
            var access = EltaTo.WebApplication.GetUrl("/account/authorize-response?session=" + session);
            // The cookie is keyed by the same url that the next line puts, URL-encoded, into the
            // access token. The cookie's name comes from the loaded configuration.
            Android.Webkit.WebView.ResponseCookies[access] = $"{EltaTo.Managers.ConfigurationManager.Current.Config.CookieNames.UserSession}={session}; domain=.medref.example; path=/";
            WebAuthenticator.Result = new WebAuthenticatorResult { AccessToken = System.Net.WebUtility.UrlEncode(access) };
            return null;
        case "notification":
            // Notifications are picked by their index in Phone.Notifications. Opening one sends
            // its content intent, as tapping it would.
            var notification = Phone.Notifications[int.Parse(Arg(words, 1))];
            notification.ContentIntent.Send();
            return null;
        default:
            return "commands: tap ID [ROW] | text ID TEXT | type ID TEXT | item ID N | menu ID|home | dialog positive|negative|neutral | back | offline | online | link URL | js METHOD [ARG] | memory | map LAT,LONG | marker N | push TOPIC|TITLE|BODY|URL|SUMMARY | token TOKEN | signin SESSION | notification N | quit";
    }
}

// Commands that need a dialog fail with "no dialog open" instead of acting on the screen behind
// it.
static AlertDialog Dialog() => Phone.Dialog ?? throw new InvalidOperationException("no dialog open");

static T Find<T>(string idName) where T : View
{
    var id = Phone.IdOf("Id", idName);
    // Ids are looked up by resource name. A missing view, or no current screen, becomes a readable
    // error.
    return Phone.Current?.FindViewById<T>(id) ?? throw new InvalidOperationException($"no view '{idName}' on this screen");
}

static View RowView(string idName, int row)
{
    var id = Phone.IdOf("Id", idName);
    // Lists are searched in tree order, and the first one whose row at that index holds the id
    // wins. Rows past a list's end are not asked for.
    foreach (var list in Phone.Current.ContentView.FindAll<AdapterView>())
        if (row < list.RowCount && list.GetRow(row)?.FindViewById<View>(id) is View view) return view;
    throw new InvalidOperationException($"no view '{idName}' in row {row}");
}

// Only a visible web view that has a url counts, so a hidden or not-yet-loaded one is skipped.
static WebView WebView() => Phone.Current.ContentView.FindAll<WebView>().FirstOrDefault(w => w.Visibility == ViewStates.Visible && w.Url != null)
                            ?? throw new InvalidOperationException("no page on this screen");

// Only the first map fragment of an AppCompat activity is used. Any other activity type counts as
// having no map.
static Android.Gms.Maps.GoogleMap Map() => (Phone.Current as AppCompatActivity)?.SupportFragmentManager.Fragments.OfType<SupportMapFragment>().FirstOrDefault()?.Map
                                          ?? throw new InvalidOperationException("no map on this screen");

static void Print()
{
    Phone.Run(() =>
    {
        var activity = Phone.Current;
        // With no current activity only this line prints, even if a dialog is still set.
        if (activity == null) { Console.WriteLine("== (no screen: the app has closed)"); return; }
        Console.WriteLine($"== {activity.GetType().Name} ({(activity as EltaTo.Interfaces.IScreenView)?.ScreenName})");
        if (activity.ContentView != null) PrintView(activity.ContentView, "");
        if (activity is AppCompatActivity compat)
            foreach (var map in compat.SupportFragmentManager.Fragments.OfType<SupportMapFragment>().Select(f => f.Map).Where(m => m.Markers.Count > 0))
                for (var i = 0; i < map.Markers.Count; i++) Console.WriteLine($"  marker {i}: {map.Markers[i]}");
        // Hidden menu items are left out and disabled ones get "(off)", as in "menu:
        // menuSettings(off)".
        var menu = activity.MenuItems().Where(i => i.IsVisible).Select(i => Phone.NameOf("Id", i.ItemId) + (i.IsEnabled ? "" : "(off)"));
        if (menu.Any()) Console.WriteLine("menu: " + string.Join(" ", menu));
        if (Phone.Dialog != null)
        {
            Console.WriteLine(Phone.Dialog);
            foreach (var edit in Phone.Dialog.View?.FindAll<EditText>() ?? Enumerable.Empty<EditText>())
                Console.WriteLine($"  dialog box: [{edit.Text}] ({edit.Hint})");
        }
    });
}

static void PrintView(View view, string indent)
{
    // An invisible view hides its whole subtree, because its children are never visited.
    if (view.Visibility != ViewStates.Visible) return;
    var name = view.Id == 0 ? null : Phone.NameOf("Id", view.Id);
    // A matched view prints as one line and its children are not walked. A view of none of these
    // types prints nothing itself, and its children print at the same indent.
    switch (view)
    {
        case AutoCompleteTextView search:
            // The hint shows only while the box is empty, and the suggestion rows only while the
            // popup is showing.
            Console.WriteLine($"{indent}{name}: [{search.Text}]" + (search.Text == "" ? $" ({search.Hint})" : ""));
            if (search.IsPopupShowing) PrintRows(search.Suggestions, indent + "  ");
            return;
        case CompoundButton toggle:
            Console.WriteLine($"{indent}{name}: ({(toggle.Checked ? "on" : "off")})");
            return;
        case EditText edit:
            Console.WriteLine($"{indent}{name}: [{edit.Text}]" + (edit.Text == "" && edit.Hint != null ? $" ({edit.Hint})" : ""));
            return;
        case Button button:
            Console.WriteLine($"{indent}{name}: <{button.Text}>");
            return;
        case TextView text:
            // Empty labels print nothing. Unnamed labels print without the "name: " prefix.
            if (text.Text != "") Console.WriteLine($"{indent}{(name == null ? "" : name + ": ")}{Styled(text)}");
            return;
        case ProgressBar:
            // A progress bar prints only when it has an id name, and then as "(busy)" whenever it
            // is visible.
            if (name != null) Console.WriteLine($"{indent}{name}: (busy)");
            return;
        case WebView web:
            // "(saved copy)" is added whenever the view's Data is set.
            Console.WriteLine($"{indent}{name ?? "page"}: {web.Url}" + (web.Data != null ? " (saved copy)" : ""));
            return;
        case AdapterView list:
            Console.WriteLine($"{indent}{name}:");
            PrintRows(list, indent + "  ");
            return;
    }
    foreach (var child in view.Children) PrintView(child, indent);
}

static void PrintRows(AdapterView list, string indent)
{
    for (var i = 0; i < list.RowCount; i++)
    {
        var row = list.GetRow(i);
        // Null rows are skipped, but the numbers still follow the positions, so a gap can appear.
        if (row == null) continue;
        // Each visible view in the row, the row itself included, adds at most one part. Toggles
        // give (on) or (off), buttons are shown in angle brackets, non-empty text is styled, and
        // all other views add nothing.
        var parts = row.FindAll<View>().Where(v => v.Visibility == ViewStates.Visible).Select(v => v switch
        {
            CompoundButton c => (c.Checked ? "(on)" : "(off)"),
            Button b => $"<{b.Text}>",
            TextView t when t.Text != "" => Styled(t),
            _ => null
        }).Where(p => p != null);
        // "(checked)" marks the row at a ListView's checked position. Other list types never show
        // it.
        Console.WriteLine($"{indent}{i}: {string.Join(" | ", parts).Replace(Environment.NewLine, " ")}" + ((list as ListView)?.CheckedItemPosition == i ? " (checked)" : ""));
    }
}

/// <summary>Bold spans shown between asterisks.</summary>
static string Styled(TextView text)
{
    if (text.TextFormatted is Android.Text.SpannableStringBuilder styled)
    {
        var value = text.Text;
        // Spans are applied from the last start backwards, so an insertion never shifts a span
        // still to come. "take dose" with a span from 5 to 9 becomes "take dose*" and then "take
        // *dose*".
        foreach (var span in styled.Spans.Where(s => s.What is Android.Text.Style.StyleSpan).OrderByDescending(s => s.Start))
            value = value.Insert(span.End, "*").Insert(span.Start, "*");
        return value;
    }
    return text.Text;
}

static class ViewWalk
{
    /// <summary>
    /// Depth-first, with the view itself before its children, so FindAll&lt;EditText&gt;().First()
    /// is the first edit box in tree order.
    /// </summary>
    public static IEnumerable<T> FindAll<T>(this View view) where T : View
    {
        if (view is T match) yield return match;
        foreach (var child in view.Children)
            foreach (var found in child.FindAll<T>()) yield return found;
    }

    /// <summary>
    /// Before the menu has been created, this gives an empty list rather than null.
    /// </summary>
    public static IEnumerable<IMenuItem> MenuItems(this Activity activity) => activity.OptionsMenu?.Items ?? Enumerable.Empty<IMenuItem>();
}
