/*
 * Lets the user pick one saved SMS alert contact and rename it, change its number or delete it.
 * The list is read from FallAlertSettings.SmsContacts through SmsAlert.ParseContacts, edited in
 * memory, and written back with SerializeContacts only when an action completes. Each cancel or
 * rejected input returns before that write, so settings stay unchanged. After saving, the SMS and
 * main views are refreshed.
 */
using System;
using System.Linq;
using Microsoft.Maui.Controls;
using EucAppProject.Mobile.Controls;
using EucAppProject.Mobile.Services;

namespace EucAppProject.Mobile.Pages
{
    public partial class FallAlertPage : ContentPage
    {
            async void OnSmsContacts(object? s, EventArgs e)
            {
                var list = SmsAlert.ParseContacts(FallAlertSettings.SmsContacts);

                // Nothing saved yet: tell the user the list is empty and stop.
                if (!list.Any())
                {
                    await PageDialogs.Host(this).DisplayAlert(L.T("fall_alert.sms.list_empty"),
                        L.T("fall_alert.sms.list_empty_text"), L.T("common.ok"));
                    return;
                }

                // Tapping a name opens rename / change number / delete for that contact.
                var pick = await PageDialogs.Host(this).DisplayActionSheet(L.T("fall_alert.sms.which"),
                    L.T("common.cancel"), null, list.Select(x => x.Title).ToArray());
                // Dismissing the sheet yields null or the cancel label, and both end without
                // changes.
                if (string.IsNullOrEmpty(pick) || pick == L.T("common.cancel")) return;

                // Contacts are matched by their displayed title, so when two share a title the
                // first one is edited.
                var idx = list.FindIndex(x => x.Title == pick);
                if (idx < 0) return;

                var act = await PageDialogs.Host(this).DisplayActionSheet(list[idx].Title, L.T("common.cancel"), null,
                    L.T("fall_alert.sms.rename"), L.T("fall_alert.sms.change_number"), L.T("common.delete"));
                if (act == L.T("fall_alert.sms.rename"))
                {
                    var nm = await PageDialogs.Host(this).DisplayPromptAsync(L.T("fall_alert.sms.name_title"),
                        L.T("fall_alert.sms.name_msg"), L.T("common.save"), L.T("common.cancel"), initialValue: list[idx].Name, maxLength: 40);
                    if (nm == null) return;
                    // The element is read, edited and stored back at the same index, so the edit
                    // reaches the list even if reading it gives a copy.
                    var c = list[idx]; c.Name = nm.Trim(); list[idx] = c;
                }
                else if (act == L.T("fall_alert.sms.change_number"))
                {
                    var num = await PageDialogs.Host(this).DisplayPromptAsync(L.T("fall_alert.sms.num_edit_title"),
                        L.T("fall_alert.sms.num_edit_msg"), L.T("common.save"), L.T("common.cancel"), maxLength: 24, keyboard: Microsoft.Maui.Keyboard.Telephone, initialValue: list[idx].Phone);
                    if (num == null) return;
                    // A null normalized number marks invalid input, and err may also be null, so a
                    // generic format message is shown instead.
                    var (norm, err) = SmsAlert.NormalizePhone(num);
                    if (norm == null)
                    {
                        await PageDialogs.Host(this).DisplayAlert(L.T("fall_alert.sms.bad_number"), err ?? L.T("fall_alert.sms.bad_format"), L.T("fall_alert.sms.fix_it"));
                        return;
                    }
                    var c = list[idx]; c.Phone = norm; list[idx] = c;
                }
                else if (act == L.T("common.delete"))
                {
                    if (!await PageDialogs.Host(this).DisplayAlert(L.T("fall_alert.sms.delete_title"), L.F("fall_alert.sms.delete_q", list[idx].Title), L.T("common.delete"), L.T("common.cancel"))) return;
                    list.RemoveAt(idx);
                }
                else return;

                // Reached only after a completed rename, number change or delete.
                FallAlertSettings.SmsContacts = SmsAlert.SerializeContacts(list);
                RefreshSms(); RefreshMain();
            }
    }
}
