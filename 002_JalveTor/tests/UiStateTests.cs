/*
 * Saves a UiState holding window position, transfers left and the last terminal, then loads it as
 * a relaunch would and expects every value back.
 */
using JalveTor.Core;

namespace JalveTor.Tests;

public class UiStateTests
{
    [Fact]
    public void Window_place_and_transfers_left_survive_a_relaunch()
    {
        new UiState { Left = 120, Top = 80, TransfersLeft = 2, LastPlatform = "MT5", LastHash = "AB" }.Save();
        var back = UiState.Load();
        Assert.Equal((120.0, 80.0, 2, "MT5", "AB"), (back.Left, back.Top, back.TransfersLeft, back.LastPlatform, back.LastHash));
    }
}
