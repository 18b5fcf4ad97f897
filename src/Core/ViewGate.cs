/*
 * Decides whether a freshly built hub view needs sending by keeping the last inputs and the last
 * body sent. Next checks inputs first, which is cheap, then the built text, and Forget clears both
 * so the next call always sends.
 */
namespace CraftingHub.Core;

/// <summary>
/// whether the view that came out of the last build is the one that should be
/// sent - two comparisons, carried together so everything funnelling into a
/// browser body stops each remembering its own.
/// </summary>
/// <remarks>they sit together deliberately: they are two answers to the same
/// question - whether this build is different.</remarks>
public sealed class ViewGate
{
    // the inputs of the last build: equal inputs build the same view
    private ViewInputs? _built;

    // the body last sent: different inputs can still build the same body, and
    // the browser would be sent the same string twice
    private string? _sent;

    /// <summary>
    /// the body to send, or null when nothing about the view has moved since it
    /// was last built or sent.
    /// </summary>
    public string? Next(in ViewInputs inputs)
    {
        // The first call always gets past this check because _built starts null; after Forget it
        // does again.
        if (_built is { } built && built.Equals(inputs))
            return null;

        // The inputs are recorded before the body check, so inputs that build an unchanged body
        // still stop the next identical call from building at all.
        _built = inputs;

        var body = inputs.Build();
        // String equality compares content, so a rebuilt but identical body is held back.
        if (body == _sent)
            return null;

        _sent = body;

        return body;
    }

    /// <summary>
    /// nothing about this view is on screen, so the next build is sent again.
    /// </summary>
    public void Forget()
    {
        _built = null;
        _sent  = null;
    }
}
