using OpenQA.Selenium;
using OpenQA.Selenium.Chrome;

namespace CraftingHub.Tests.Support;

/// <summary>Headless Debian Chromium on the game's page, clicked as a player would.</summary>
public sealed class Browser : IDisposable
{
    private readonly ChromeDriver _driver;
    private readonly string _profile = Directory.CreateTempSubdirectory("craftinghub-chromium-").FullName;

    public Browser(GameProcess game)
    {
        var options = new ChromeOptions { BinaryLocation = "/usr/bin/chromium" };
        options.AddArguments("--headless=new", "--no-sandbox", "--disable-gpu", "--disable-dev-shm-usage",
            "--disable-quic", "--no-first-run", "--disable-background-networking", "--disable-component-update",
            "--disable-sync", "--window-size=1400,1800", "--user-data-dir=" + _profile);
        var service = ChromeDriverService.CreateDefaultService("/usr/bin", "chromedriver");
        service.SuppressInitialDiagnosticInformation = true;
        service.HideCommandPromptWindow = true;
        _driver = new ChromeDriver(service, options, TimeSpan.FromSeconds(60));
        _driver.Navigate().GoToUrl(game.Url);
    }

    /// <summary>A browser on the game's page with that workbench open and the hub's tab shown.</summary>
    public static Browser AtWorkbench(GameProcess game, string bench = "3001")
    {
        var browser = new Browser(game);
        browser.Click($"[data-open-bench='{bench}']");
        browser.Click("#ch-tab");
        return browser;
    }

    /// <summary>Waits until the element is there, shown and enabled, then clicks it.</summary>
    public void Click(string css) => Until(() => { Find(css).Click(); return true; }, "click " + css);

    /// <summary>A run of four plank crafts, long enough to close the workbench while it goes on.</summary>
    public void StartPlanks()
    {
        Click("[data-ch=add][data-key=plank]");
        Type("[data-ch-order] [data-ch=amount]", "4\t");
        WaitFor("[data-ch-order]", text => text.Contains("crafts"));
        Click("[data-ch=start]");
        WaitFor("#ch-status", text => text.StartsWith("Crafting Plank"));
    }

    public void CloseWorkbench()
    {
        Click(".tab[data-tab=bench]");
        Click("#close-bench");
    }

    public void Type(string css, string text) => Until(() =>
    {
        var input = Find(css);
        input.SendKeys(Keys.Control + "a");
        input.SendKeys(text);
        return true;
    }, "type into " + css);

    public string Text(string css)
    {
        var text = "";
        Until(() => { text = Find(css).Text; return true; }, "read " + css);
        return text;
    }

    public string Value(string css) => _driver.FindElement(By.CssSelector(css)).GetDomProperty("value") ?? "";

    /// <summary>The texts of every element matching css, read at one moment of the page.</summary>
    public IReadOnlyList<string> Texts(string css)
        => ((IReadOnlyCollection<object>)Script($"return [...document.querySelectorAll({System.Text.Json.JsonSerializer.Serialize(css)})].map(e => e.innerText.trim())"))
            .Cast<string>().ToList();

    /// <summary>Drags one element onto another with the pointer, as a player would.</summary>
    public void Drag(string from, string to)
        => Until(() => { new OpenQA.Selenium.Interactions.Actions(_driver).ClickAndHold(Find(from)).MoveToElement(Find(to)).Release().Perform(); return true; }, "drag " + from);

    /// <summary>The tooltip of the element, once it is there.</summary>
    public string Title(string css)
    {
        var title = "";
        Until(() => { title = Find(css).GetDomAttribute("title") ?? ""; return true; }, "read the title of " + css);
        return title;
    }

    public bool Has(string css) => _driver.FindElements(By.CssSelector(css)).Count > 0;

    /// <summary>Waits until the first element matching css shows a text that passes.</summary>
    public void WaitFor(string css, Func<string, bool> text, int seconds = 20)
        => Until(() => _driver.FindElements(By.CssSelector(css)) is [var element, ..] && text(element.Text), "wait for " + css, seconds);

    public void WaitForAbsent(string css, int seconds = 20) => Until(() => !Has(css), "wait for no " + css, seconds);

    public void Reload() => _driver.Navigate().Refresh();

    public object Script(string script) => ((IJavaScriptExecutor)_driver).ExecuteScript(script)!;

    public void Dispose()
    {
        _driver.Quit();
        try { Directory.Delete(_profile, true); } catch (IOException) { }
    }

    private IWebElement Find(string css)
    {
        var element = _driver.FindElement(By.CssSelector(css));
        if (!element.Displayed || !element.Enabled) throw new ElementNotInteractableException(css + " is not shown or not enabled");
        return element;
    }

    private void Until(Func<bool> attempt, string what, int seconds = 20)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        Exception? last = null;
        while (DateTime.UtcNow < until)
        {
            try
            {
                if (attempt()) return;
            }
            catch (WebDriverException ex) { last = ex; }
            Thread.Sleep(100);
        }
        throw new TimeoutException($"could not {what}: {last?.Message}\nstatus: {string.Join(" / ", Texts("#ch-status"))}"
            + $"\norders: {string.Join(", ", Texts("[data-ch-order]"))}\nhome: {string.Join(", ", Texts("#home-stock"))}");
    }
}
