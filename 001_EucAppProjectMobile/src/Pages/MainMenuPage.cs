/*
 * Main menu screen that greets the user from the cached profile, shows a coloured connection-state
 * indicator and routes taps to section pages, login or profile. While visible, it subscribes to
 * the shared AppState's Changed event and runs a looping avatar-ring animation. It also replays
 * any navigation queued for after login and fetches a fresh profile in the background. Leaving the
 * page unsubscribes and stops the animation. Callbacks from catch-up uploads and state changes are
 * moved to the main thread before they touch controls.
 */
using System;
using System.Threading.Tasks;
using EucAppProject.Mobile.Controls;
using EucAppProject.Mobile.Services;
using EucAppProject.Shared;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

using AppInfo = EucAppProject.Shared.AppInfo;

namespace EucAppProject.Mobile.Pages;

public partial class MainMenuPage : ContentPage
{
	private readonly ApiClient _api;

	/// <summary>
	/// Resolved from the app's service provider and may be null; then the state labels stay blank
	/// and no Changed subscription is made.
	/// </summary>
	private readonly AppState? _state;

	/// <summary>
	/// Keeps StartBreathing from committing a second animation, and serves as the animation's
	/// repeat condition.
	/// </summary>
	private bool _breathing;

	public MainMenuPage(ApiClient api)
	{
		InitializeComponent();
		_api = api;
		_state = IPlatformApplication.Current?.Services?.GetService<AppState>();
		VersionLabel.Text = "v" + AppInfo.ProjectVersion + " · " + AppInfo.BuildTag;
		ShowProfile();
		// A null text hides the catch-up row; any other text shows the row with that text.
		CatchUpUploader.Activity += delegate(string? text)
		{
			MainThread.BeginInvokeOnMainThread(delegate
			{
				try
				{
					CatchUpRow.IsVisible = text != null;
					CatchUpLabel.Text = text ?? "";
				}
				catch
				{
				}
			});
		};
	}

	private void OnCatchUpCancel(object sender, TappedEventArgs e)
	{
		CatchUpUploader.Cancel();
	}

	protected override bool OnBackButtonPressed()
	{
		MainThread.BeginInvokeOnMainThread(async delegate
		{
			try
			{
				await Shell.Current.GoToAsync("//main");
			}
			catch
			{
			}
		});
		// Returning true consumes the back press, so the page is not popped; the app goes to the
		// main route instead.
		return true;
	}

	protected override void OnAppearing()
	{
		base.OnAppearing();
		StartBreathing();
		ShowProfile();
		ShowState();
		if (_state != null)
		{
			_state.Changed += OnStateChanged;
		}
		// Queued after-login navigation runs against this page's stack only when the API reports a
		// token and something is pending.
		if (_api.State?.HasToken == true && Nav.HasPendingAfterLogin)
		{
			Func<INavigation, Task>? go = Nav.TakePendingAfterLogin();
			if (go != null)
			{
				MainThread.BeginInvokeOnMainThread(async delegate
				{
					try
					{
						await go(base.Navigation);
					}
					catch
					{
					}
				});
			}
		}
		// Not awaited: the refresh runs in the background and catches its own errors.
		RefreshProfileAsync();
	}

	protected override void OnDisappearing()
	{
		base.OnDisappearing();
		StopBreathing();
		if (_state != null)
		{
			_state.Changed -= OnStateChanged;
		}
	}

	private void OnStateChanged(AppLink a)
	{
		MainThread.BeginInvokeOnMainThread(delegate
		{
			ShowProfile();
			ShowState();
		});
	}

	private void ShowProfile()
	{
		try
		{
			CachedProfile cachedMe = _api.CachedMe;
			// With no API state, signed-in status falls back to whether a cached profile exists;
			// for example, null State plus a non-empty cache greets by name.
			bool flag = _api.State?.HasToken ?? !cachedMe.IsEmpty;
			// Signed in with a profile shows name and initial, signed in without one shows "?",
			// and signed out shows an arrow.
			if (flag && !cachedMe.IsEmpty)
			{
				GreetingLabel.Text = L.F("menu.greeting", cachedMe.ShownName);
				AvatarMini.Text = cachedMe.Initial;
			}
			else if (flag)
			{
				GreetingLabel.Text = L.T("menu.greeting.anon");
				AvatarMini.Text = "?";
			}
			else
			{
				GreetingLabel.Text = L.T("menu.greeting.anon");
				AvatarMini.Text = "→";
			}
		}
		catch
		{
		}
	}

	private void ShowState()
	{
		try
		{
			if (_state == null)
			{
				StateDot.Text = "";
				StateLabel.Text = "";
			}
			else
			{
				StateDot.Text = _state.Icon();
				StateLabel.Text = _state.ShortLabel();
				// Signed-in offline uses Gold, signed-in online uses AccentDim, and any other
				// state uses TextFaint.
				Color color = ((_state.State != AppLink.SignedInOffline) ? ((_state.State != AppLink.SignedInOnline) ? Res("TextFaint") : Res("AccentDim")) : Res("Gold"));
				StateDot.TextColor = color;
				StateLabel.TextColor = color;
			}
		}
		catch
		{
		}
	}

	private async Task RefreshProfileAsync()
	{
		try
		{
			// Only an explicit false skips the fetch; a null State still tries it.
			if (_api.State?.HasToken == false)
			{
				return;
			}
			if (await _api.GetMe2Async() != null)
			{
				MainThread.BeginInvokeOnMainThread(ShowProfile);
			}
		}
		catch
		{
		}
	}

	private static Color Res(string key)
	{
		// Falls back to Ui.Muted when there is no application, the key is missing, or the resource
		// is not a Color.
		if ((Application.Current?.Resources.TryGetValue(key, out object value) ?? false) && value is Color result)
		{
			return result;
		}
		return Ui.Muted;
	}

	private void StartBreathing()
	{
		if (!_breathing)
		{
			_breathing = true;
			Animation animation = new Animation();
			// Both parts span the whole cycle: scale grows from 1.0 to 1.12 while opacity fades
			// from 0.9 to 0.25 over 3500 ms, in 16 ms frames.
			animation.Add(0.0, 1.0, new Animation(delegate(double v)
			{
				AvatarRing.Scale = v;
			}, 1.0, 1.12));
			animation.Add(0.0, 1.0, new Animation(delegate(double v)
			{
				AvatarRing.Opacity = v;
			}, 0.9, 0.25));
			// The repeat callback returns _breathing, so the cycle restarts until StopBreathing
			// clears it.
			animation.Commit(this, "AvatarRingBreath", 16u, 3500u, Easing.SinInOut, null, () => _breathing);
		}
	}

	private void StopBreathing()
	{
		_breathing = false;
		this.AbortAnimation("AvatarRingBreath");
		// Aborting leaves the ring mid-cycle, so it is reset to fixed resting values.
		AvatarRing.Scale = 1.0;
		AvatarRing.Opacity = 0.6;
	}

	private async void OnProfileTapped(object sender, TappedEventArgs e)
	{
		if (_api.State?.HasToken == false)
		{
			// Clears queued after-login navigation before opening login from here.
			Nav.ForgetPendingAfterLogin();
			await Shell.Current.GoToAsync("//login");
		}
		else
		{
			await Shell.Current.GoToAsync("//profile");
		}
	}

	private async void OnLocationsSection(object sender, TappedEventArgs e)
	{
		await Nav.Push(base.Navigation, new SectionPage(_api, SectionKind.Locations));
	}

	private async void OnLiveBroadcastSection(object sender, TappedEventArgs e)
	{
		await Nav.Push(base.Navigation, new SectionPage(_api, SectionKind.LiveBroadcast));
	}

	private async void OnTrackRecordingSection(object sender, TappedEventArgs e)
	{
		await Nav.Push(base.Navigation, new SectionPage(_api, SectionKind.TrackRecording));
	}

	private async void OnNavigationSection(object sender, TappedEventArgs e)
	{
		await Nav.Push(base.Navigation, new SectionPage(_api, SectionKind.Navigation));
	}

	private async void OnCommunitySection(object sender, TappedEventArgs e)
	{
		await Nav.Push(base.Navigation, new SectionPage(_api, SectionKind.Community));
	}

	private async void OnWheelSection(object sender, TappedEventArgs e)
	{
		await Nav.Push(base.Navigation, new SectionPage(_api, SectionKind.Wheel));
	}

	private async void OnSettingsSection(object sender, TappedEventArgs e)
	{
		await Nav.Push(base.Navigation, new SectionPage(_api, SectionKind.Settings));
	}

	private async void OnHelpSection(object sender, TappedEventArgs e)
	{
		await Nav.OpenHelp(base.Navigation);
	}
}
