/*
 * Event handlers for the fall-alert settings page, covering the detector and gyroscope switches,
 * the direct-message, group, nearby and SMS channels, and the trigger statistics. Each handler
 * writes its change straight into FallAlertSettings and then redraws through RefreshMain,
 * RefreshSms or RefreshSmsPreview. The shared _initializing flag marks switch and text changes
 * made by code: while it is set, every guarded handler returns at once, so setting a switch from
 * code neither stores anything again nor reopens a dialog. SMS recipients and DM or group
 * recipients are kept as serialized strings that each handler parses, edits and writes back whole.
 */
using EucAppProject.Mobile.Controls;
using EucAppProject.Mobile.Services;
using EucAppProject.Shared;

namespace EucAppProject.Mobile.Pages;

public partial class FallAlertPage : ContentPage
{
    // Сколько раз за всё время сработала тревога и когда была последняя.
    // Для диагностики: человек сам видит, реагирует ли приложение на падения.
    private void RefreshFallStats()
    {
        FallStatsLabel.Text = L.N("fall_alert.stats.triggers.n", FallAlertSettings.TriggerCount);
        var last = FallAlertSettings.LastEvent;
        // A blank or whitespace-only last event shows the "none" text instead of a formatted time.
        FallLastLabel.Text = string.IsNullOrWhiteSpace(last)
            ? L.T("fall_alert.stats.none")
            : L.F("fall_alert.stats.last", last);
    }

    private void OnGyroToggled(object? sender, ToggledEventArgs e)
    {
        if (_initializing)
        {
            return;
        }
        FallAlertSettings.UseGyroscope = e.Value;
        RefreshMain();
    }

    private async void OnDetectorToggled(object? sender, ToggledEventArgs e)
    {
        if (_initializing)
        {
            return;
        }
        // Turning the detector on takes effect with no prompt; only turning it off asks for
        // confirmation.
        if (e.Value)
        {
            FallAlertSettings.DetectorEnabled = true;
            RefreshMain();
            return;
        }
        var ok = await PageDialogs.Host(this).DisplayAlert(L.T("fall_alert.detector_off.title"),
            L.T("fall_alert.detector_off.text"),
            L.T("fall_alert.detector_off.ok"), L.T("fall_alert.detector_off.cancel"));
        if (ok)
        {
            FallAlertSettings.DetectorEnabled = false;
        }
        else
        {
            // The user cancelled, so the switch is flipped back on while the guard is set; without
            // the guard this handler would run again and show the same confirmation once more.
            _initializing = true;
            DetectorSwitch.IsToggled = true;
            _initializing = false;
            FallAlertSettings.DetectorEnabled = true;
        }
        RefreshMain();
    }

    private void OnChannelToggled(object? sender, ToggledEventArgs e)
    {
        if (_initializing)
        {
            return;
        }
        // The three channel switches share this handler, so it reads all of them rather than
        // e.Value and stays correct whichever one fired.
        FallAlertSettings.DmEnabled = DmSwitch.IsToggled;
        FallAlertSettings.GroupsEnabled = GroupsSwitch.IsToggled;
        FallAlertSettings.NearbyEnabled = NearbySwitch.IsToggled;
        DmDetails.IsVisible = DmSwitch.IsToggled;
        GroupsDetails.IsVisible = GroupsSwitch.IsToggled;
        RefreshMain();
    }

    // SMS — особый случай: просит разрешение на отправку.
    private async void OnSmsToggled(object? sender, ToggledEventArgs e)
    {
        if (_initializing)
        {
            return;
        }
        // Permission is requested only when switching on, and only on a device with SMS support
        // where permission is still missing.
        if (e.Value && _sms != null && _sms.IsSupported && !_sms.HasPermission)
        {
            if (!await _sms.RequestPermissionAsync())
            {
                await PageDialogs.Host(this).DisplayAlert("SMS", L.T("fall_alert.sms.noperm"), L.T("common.got_it"));
            }
        }
        // The switch state is stored even if permission was refused; RefreshSms then shows the
        // permission state and the button to request it again.
        FallAlertSettings.SmsEnabled = SmsSwitch.IsToggled;
        SmsDetails.IsVisible = SmsSwitch.IsToggled;
        RefreshSms();
        RefreshMain();
    }

    private async void OnSmsPermClicked(object? sender, EventArgs e)
    {
        if (_sms == null)
        {
            return;
        }
        // The result is not checked here; RefreshSms reads HasPermission again and decides whether
        // the button stays visible.
        await _sms.RequestPermissionAsync();
        RefreshSms();
        RefreshMain();
    }

    private void OnSmsTextChanged(object? sender, TextChangedEventArgs e)
    {
        if (_initializing)
        {
            return;
        }
        FallAlertSettings.SmsText = e.NewTextValue ?? "";
        RefreshSmsPreview();
    }

    private async void OnSmsAddClicked(object? sender, EventArgs e)
    {
        await AddSmsNumberAsync();
    }

    // Номер -> имя. Имя нужно для получателя: он верит, когда видит «это мама».
    private async Task AddSmsNumberAsync()
    {
        var raw = await PageDialogs.Host(this).DisplayPromptAsync(L.T("fall_alert.sms.num_title"),
            L.T("fall_alert.sms.num_msg"), L.T("common.next"), L.T("common.cancel"),
            "+7 900 000-00-00", 24, Keyboard.Telephone);
        // A null (cancelled) or blank entry ends the flow silently.
        if (string.IsNullOrWhiteSpace(raw))
        {
            return;
        }
        var (norm, err) = SmsAlert.NormalizePhone(raw);
        // A null normalized number means it was rejected; the error from NormalizePhone is shown,
        // or a general format message when it gave none.
        if (norm == null)
        {
            await PageDialogs.Host(this).DisplayAlert(L.T("fall_alert.sms.bad_number"), err ?? L.T("fall_alert.sms.bad_format"), L.T("fall_alert.sms.fix_it"));
            return;
        }
        var name = await PageDialogs.Host(this).DisplayPromptAsync(L.T("fall_alert.sms.who_title"),
            L.T("fall_alert.sms.who_msg"), L.T("fall_alert.sms.add_btn"), L.T("common.cancel"), L.T("fall_alert.sms.who_ph"), 40);
        // Only cancelling stops here; an empty name is accepted and stored trimmed.
        if (name == null)
        {
            return;
        }
        var list = SmsAlert.ParseContacts(FallAlertSettings.SmsContacts);
        // Duplicates are found by comparing normalized numbers, so two spellings of the same
        // number that normalize alike count as one.
        if (list.Any(x => x.Phone == norm))
        {
            await PageDialogs.Host(this).DisplayAlert(L.T("fall_alert.sms.duplicate"), L.T("fall_alert.sms.duplicate_text"), L.T("common.ok"));
            return;
        }
        list.Add(new SmsContact(norm, name.Trim()));
        FallAlertSettings.SmsContacts = SmsAlert.SerializeContacts(list);
        RefreshSms();
        RefreshMain();
    }

    // Тестовая отправка на контакт из списка: так есть чем подтвердить, что сигнал дошёл.
    private async void OnSmsTestClicked(object? sender, EventArgs e)
    {
        if (_sms == null || !_sms.IsSupported)
        {
            await PageDialogs.Host(this).DisplayAlert("SMS", L.T("fall_alert.sms.unsupported"), L.T("common.ok"));
            return;
        }
        var contacts = SmsAlert.ParseContacts(FallAlertSettings.SmsContacts);
        if (contacts.Count == 0)
        {
            await PageDialogs.Host(this).DisplayAlert("SMS", L.T("fall_alert.sms.add_first"), L.T("common.ok"));
            return;
        }
        if (!_sms.HasPermission)
        {
            await PageDialogs.Host(this).DisplayAlert("SMS", L.T("fall_alert.sms.noperm_short"), L.T("common.ok"));
            return;
        }
        var pick = await PageDialogs.Host(this).DisplayActionSheet(L.T("fall_alert.sms.test_to"), L.T("common.cancel"), null,
            contacts.Select(x => x.Title).ToArray());
        // The cancel button returns its own caption, so both that and an empty result mean nothing
        // was picked.
        if (string.IsNullOrEmpty(pick) || pick == L.T("common.cancel"))
        {
            return;
        }
        // Contacts are matched by Title, so if two share a title the first one in the list is
        // used.
        var target = contacts.FirstOrDefault(x => x.Title == pick);
        if (string.IsNullOrEmpty(target.Phone))
        {
            return;
        }
        // The size shown in the confirmation is measured on the preview without the test prefix,
        // so the message actually sent is somewhat longer.
        var size = SmsAlert.Measure(BuildPreview());
        if (!await PageDialogs.Host(this).DisplayAlert(L.T("fall_alert.sms.test_ask"),
            L.F("fall_alert.sms.test_cost", target.Phone, size.Describe()), L.T("common.send"), L.T("common.cancel")))
        {
            return;
        }
        // Пометка про «проверку» — чтобы тот, кто получит такое, не принял её за тревогу.
        var text = "ПРОВЕРКА (не тревога). " + BuildPreview();
        var result = await _sms.SendAsync(target.Phone, text);
        await PageDialogs.Host(this).DisplayAlert(L.T("fall_alert.sms.test_title"),
            result.Queued ? L.T("fall_alert.sms.queued") : L.F("fall_alert.sms.failed", result.Error ?? L.T("fall_alert.sms.unknown")),
            L.T("common.ok"));
        // The state is redrawn after sending in case permission or signal changed in the meantime.
        RefreshSms();
    }

    /// <summary>
    /// The preview is built from the saved template and the cached display name, with fixed literal
    /// values in the last two arguments rather than anything read at run time.
    /// </summary>
    private string BuildPreview() =>
        SmsAlert.BuildText(FallAlertSettings.SmsText, _api.CachedMe.DisplayName, 55.752220, 37.615560);

    private void RefreshSms()
    {
        try
        {
            var contacts = SmsAlert.ParseContacts(FallAlertSettings.SmsContacts);
            // Each contact's Title goes on its own bullet line; the edit button is enabled only
            // when there is at least one contact.
            SmsListLabel.Text = contacts.Count == 0
                ? L.T("fall_alert.sms.list_none")
                : string.Join("\n", contacts.Select(x => "• " + x.Title));
            SmsEditButton.IsEnabled = contacts.Count > 0;

            string state;
            var showPerm = false;
            // States are checked in priority order: no support, no permission, no cellular signal,
            // no contacts, then ready with the contact count; only the no-permission state shows
            // the permission button.
            if (_sms == null || !_sms.IsSupported)
            {
                state = L.T("fall_alert.sms.unsupported");
            }
            else if (!_sms.HasPermission)
            {
                state = L.T("fall_alert.sms.noperm_state");
                showPerm = true;
            }
            else if (!_sms.HasCellularSignal)
            {
                state = L.T("fall_alert.sms.nosignal");
            }
            else if (contacts.Count == 0)
            {
                state = L.T("fall_alert.sms.ready_nonum");
            }
            else
            {
                state = L.N("fall_alert.sms.ready.n", contacts.Count);
            }
            SmsStateLabel.Text = state;
            SmsPermButton.IsVisible = showPerm;
            RefreshSmsPreview();
        }
        catch
        {
        }
    }

    private void RefreshSmsPreview()
    {
        try
        {
            var preview = BuildPreview();
            SmsPreviewLabel.Text = preview;
            var size = SmsAlert.Measure(preview);
            // Up to two parts only the size is shown; from three parts up the warning text is
            // appended, so 3 parts shows the description plus the too-many note.
            SmsSizeLabel.Text = size.Parts <= 2
                ? size.Describe()
                : size.Describe() + L.T("fall_alert.sms.too_many");
        }
        catch
        {
        }
    }

    private void OnDmTextChanged(object? sender, TextChangedEventArgs e)
    {
        if (_initializing)
        {
            return;
        }
        FallAlertSettings.DmText = e.NewTextValue ?? "";
    }

    private void OnGroupsTextChanged(object? sender, TextChangedEventArgs e)
    {
        if (_initializing)
        {
            return;
        }
        FallAlertSettings.GroupsText = e.NewTextValue ?? "";
    }

    /// <summary>
    /// Wrapper that runs the picker and ignores whether any recipient ended up chosen.
    /// </summary>
    private async Task PickDmAsync()
    {
        await PickDmCoreAsync();
    }

    // Выбор диалогов из реальной переписки, а не ввод ника вручную.
    private async Task<bool> PickDmCoreAsync()
    {
        // A null result means loading failed, which gets a different message from an empty
        // conversation list.
        var dialogs = await _api.GetDmConversationsAsync();
        if (dialogs == null)
        {
            await PageDialogs.Host(this).DisplayAlert(L.T("fall_alert.groups.dm_title"),
                L.T("fall_alert.dm.failed"), L.T("common.ok"));
            return false;
        }
        var all = dialogs.Select(c => new FallAlertSettings.FallRecipient(c.OtherUserId, c.OtherNick)).ToList();
        if (all.Count == 0)
        {
            await PageDialogs.Host(this).DisplayAlert(L.T("fall_alert.groups.dm_title"),
                L.T("fall_alert.dm.none"), L.T("common.ok"));
            return false;
        }
        var current = FallAlertSettings.ParseRecipients(FallAlertSettings.DmRecipients);
        var chosen = await FallRecipientPickerPage.PickAsync(PageDialogs.Host(this).Navigation,
            L.T("fall_alert.dm.pick_title"), all, current.Select(r => r.Id));
        // A cancelled picker leaves the saved list untouched and reports whether that earlier list
        // already had anyone in it.
        if (chosen == null)
        {
            return current.Count > 0;
        }
        FallAlertSettings.DmRecipients = FallAlertSettings.SerializeRecipients(chosen);
        RefreshMain();
        // Returns true only if at least one recipient is now saved; the caller uses this to decide
        // whether to switch the DM channel on.
        return chosen.Count > 0;
    }

    // «Выбрать» в строке «Кому ответить»: все способы человеку — одной кнопкой,
    // а не через три вкладки. Из переписки выбрали — основная галочка ставится
    // сама; с телефона — вместе со SMS-настройкой.
    private async void OnNobodyPickClicked(object? sender, EventArgs e)
    {
        try
        {
            var signed = FallReach.SignedIn(_api);
            // Без входа в аккаунт выбор из переписки не предлагается.
            var ChoosePeople = L.T("fall_alert.nobody.people");
            var ChoosePhone = L.T("fall_alert.nobody.phone");
            var action = await PageDialogs.Host(this).DisplayActionSheet(L.T("fall_alert.nobody.title"),
                L.T("common.cancel"), null,
                signed ? new[] { ChoosePeople, ChoosePhone } : new[] { ChoosePhone });
            if (action == ChoosePeople)
            {
                // The switch is set without the guard, so its Toggled handler runs as it would for
                // a user tap and saves the channel state.
                if (await PickDmCoreAsync() && !DmSwitch.IsToggled)
                {
                    DmSwitch.IsToggled = true;
                }
            }
            else if (action == ChoosePhone)
            {
                if (!SmsSwitch.IsToggled)
                {
                    // Here the guard is set so OnSmsToggled does not run; the same steps are done
                    // directly below, with the permission request shown without the refusal alert.
                    _initializing = true;
                    try { SmsSwitch.IsToggled = true; } finally { _initializing = false; }
                    FallAlertSettings.SmsEnabled = true;
                    SmsDetails.IsVisible = true;
                    if (_sms != null && _sms.IsSupported && !_sms.HasPermission)
                    {
                        await _sms.RequestPermissionAsync();
                    }
                    RefreshSms();
                }
                await AddSmsNumberAsync();
            }
        }
        catch (Exception ex)
        {
            // Any exception from the dialogs or pickers is only logged by type name, and the
            // finally block still redraws the page.
            AppLog.Warn("SET", "падение: «Выбрать»: " + ex.GetType().Name);
        }
        finally
        {
            RefreshMain();
        }
    }

    private async void OnPickGroups(object? sender, EventArgs e)
    {
        var comms = await _api.GetMyCommunitiesAsync();
        // Null means the group list could not be loaded; an empty list gets its own message below.
        if (comms == null)
        {
            await PageDialogs.Host(this).DisplayAlert(L.T("fall_alert.groups.label"),
                L.T("fall_alert.groups.failed"), L.T("common.ok"));
            return;
        }
        var all = comms.Select(c => new FallAlertSettings.FallRecipient(c.Id, c.Title)).ToList();
        if (all.Count == 0)
        {
            await PageDialogs.Host(this).DisplayAlert(L.T("fall_alert.groups.label"),
                L.T("fall_alert.groups.none_to_pick"), L.T("common.ok"));
            return;
        }
        var current = FallAlertSettings.ParseRecipients(FallAlertSettings.GroupsList);
        var chosen = await FallRecipientPickerPage.PickAsync(PageDialogs.Host(this).Navigation,
            L.T("fall_alert.groups.pick_title"), all, current.Select(r => r.Id));
        // Cancelling the picker keeps the current group selection and skips the redraw.
        if (chosen == null)
        {
            return;
        }
        FallAlertSettings.GroupsList = FallAlertSettings.SerializeRecipients(chosen);
        UpdateGroupsListLabel();
        RefreshMain();
    }

    private void UpdateGroupsListLabel()
    {
        var chosen = FallAlertSettings.ParseRecipients(FallAlertSettings.GroupsList);
        // Chosen group names are joined with commas, or the "none" text is shown when the list is
        // empty.
        GroupsListLabel.Text = chosen.Count == 0
            ? L.T("fall_alert.groups.none")
            : string.Join(", ", chosen.Select(r => r.Name));
    }

}
