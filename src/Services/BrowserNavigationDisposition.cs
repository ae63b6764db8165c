/*
 * Names three navigation outcomes with fixed numeric values 0, 1 and 2.
 */
namespace TelsaVex.Client.Services;

public enum BrowserNavigationDisposition
{
    CurrentTab = 0,
    NewTab = 1,
    Blocked = 2,
}
