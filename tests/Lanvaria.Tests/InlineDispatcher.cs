using Lanvaria.App.Services;

namespace Lanvaria.Tests;

/// <summary>Runs each posted action at once, on the posting thread.</summary>
public sealed class InlineDispatcher : IUiDispatcher
{
    public void Post(Action action) => action();
}
