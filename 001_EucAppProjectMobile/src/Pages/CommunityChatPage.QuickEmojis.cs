/*
 * Adds to the chat page a fixed list of eight emoji strings and a helper that turns a MessageDto
 * into a ChatMsg.
 */
using EucAppProject.Shared;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Graphics;
using System.Net.Http.Json;
using System.Text.Json;

namespace EucAppProject.Mobile.Pages;

public partial class CommunityChatPage : ContentPage
{
    static readonly string[] QuickEmojis = { "👍", "❤️", "🔥", "😂", "👏", "🤔", "😮", "😢" };

    private ChatMsg ToChatMsg(MessageDto m)
    {
    	// The page's current _myUserId is passed along with the message, so the result depends on
    	// the user id held when this is called.
    	return ChatMsg.From(m, _myUserId);
    }
}
