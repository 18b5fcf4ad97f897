/*
 * Drives the workbench screen by running JavaScript strings in the game's web view. Install sends
 * the localized word table and the embedded page script, and KeepInstalled re-checks every two
 * seconds that window.__craftinghub exists. Show and the three actions go through Call, and every
 * path ends in Run, which returns false when no web view exists or execution throws.
 */
using System;
using System.Globalization;
using System.IO;
using CraftingHub.Core;
using GameCore.HotUpdate.ReduxUI;
using Vuplex.WebView;

namespace CraftingHub.Adapters;

/// <summary>Writes the whole screen in the game's web interface.</summary>
internal sealed class WorkbenchPage
{
    private const float CheckSeconds = 2f;
    private const string ScriptResource = "CraftingHub.page.js";

    private const string NoScriptReply =
        "window.vuplex&&window.vuplex.postMessage('slmod|craftinghub|noscript')";

    private readonly Action<string> _log;
    private string _script;
    private float _nextCheckAt;
    private bool _hasReportedRunFailure;

    public WorkbenchPage(Action<string> log)
    {
        _log = log;
    }

    /// <summary>Every few seconds asks the page whether its script is present; when it is not,
    /// the page reports that through a web view message.</summary>
    public void KeepInstalled(float now)
    {
        // _nextCheckAt starts at zero, so the first call with a non-negative time checks at once.
        if (now < _nextCheckAt)
            return;

        _nextCheckAt = now + CheckSeconds;
        // When the script object exists, the || short-circuits and nothing is posted. The result
        // of Run is ignored, so a missing web view simply waits for the next check.
        Run("window.__craftinghub||" + NoScriptReply);
    }

    public void Install()
    {
        if (Run(Words() + Script()))
            _log("page script sent to the web UI");
    }

    public void Show(string viewJson)
    {
        Call("setData(" + viewJson + ")");
    }

    public void ClickRecipe(string key)
    {
        Call("act('recipe'," + HubView.Str(key) + ")");
    }

    public void Craft(int quantity)
    {
        // Invariant culture keeps the number a plain JavaScript literal. For example, Craft(3)
        // yields act('craft',3).
        Call("act('craft'," + quantity.ToString(CultureInfo.InvariantCulture) + ")");
    }

    public void ConfirmResult()
    {
        Call("act('confirm')");
    }

    private void Call(string expression)
    {
        // If the page script is gone, the conditional posts the noscript reply instead of raising
        // a JavaScript error.
        Run(Words() + "window.__craftinghub?window.__craftinghub." + expression + ":"
            + NoScriptReply);
    }

    private static string Words()
    {
        return PageWords.Script(GameLanguage.IsChinese());
    }

    /// <summary>A failure is logged once instead of every two seconds.</summary>
    private bool Run(string javaScript)
    {
        var ui = GameSingleton.Existing<ReduxUISystem>();
        var webView = ui?.GetWebUILayer()?.canvasWebViewPrefab?.WebView;
        if (webView == null)
            return false;

        try
        {
            webView.ExecuteJavaScript(javaScript, null);
            return true;
        }
        catch (Exception reason)
        {
            // The flag is never cleared, so only the first failure in this object's life is
            // logged.
            if (!_hasReportedRunFailure)
                _log("could not run script in the web UI (reported once): " + reason.Message);

            _hasReportedRunFailure = true;
            return false;
        }
    }

    private string Script()
    {
        if (_script != null)
            return _script;

        // A missing resource throws here, outside Run's try block, so the exception reaches
        // Install's caller.
        using var stream = typeof(WorkbenchPage).Assembly.GetManifestResourceStream(ScriptResource)
            ?? throw new InvalidOperationException(ScriptResource + " is not embedded");
        using var reader = new StreamReader(stream);
        return _script = reader.ReadToEnd();
    }
}
