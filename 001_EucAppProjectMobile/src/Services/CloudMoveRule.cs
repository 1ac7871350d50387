/*
 * Decides how to move a trip to the cloud. An HTTP status becomes a probe result, and a content
 * comparison is needed only when the server copy exists with the same point count. The probe, the
 * counts and that comparison then pick the next step. It also decides whether to send a title and
 * picks the texts for the replace flow.
 */
using EucAppProject.Mobile.Services;
namespace EucAppProject.Mobile.Services
{
public static class CloudMoveRule
{
public static CloudProbe Probe(int httpCode,bool bodyRead)
{
unchecked
{
// A 2xx whose body was not read counts as Unknown, like any other non-404 status.
if(httpCode==404)return CloudProbe.Absent;
if(httpCode>=200&&httpCode<300&&bodyRead)return CloudProbe.Exists;
return CloudProbe.Unknown;
}
}
        public static bool NeedsContent(CloudProbe probe,int serverPoints,int localPoints)
            =>probe==CloudProbe.Exists&&serverPoints==localPoints;

        public static CloudMoveStep Decide(CloudProbe probe,int serverPoints,int localPoints,bool? sameContent)
        {
            unchecked
            {
                switch(probe)
                {
                    case CloudProbe.Absent:return CloudMoveStep.Upload;
                    case CloudProbe.Exists:
                        if(serverPoints!=localPoints)return CloudMoveStep.AskReplace;
                        // With equal counts, matching content means nothing to do, different
                        // content asks to replace, and no comparison (null) cannot be checked.
                        return sameContent==true ?CloudMoveStep.AlreadyThere
                             :sameContent==false ?CloudMoveStep.AskReplace
                             :CloudMoveStep.CannotCheck;
                    default:return CloudMoveStep.CannotCheck;
                }
            }
        }
        

        public const string TitlePlaceholder="Поездка";
public static bool SendTitle(string? ownTitle,string? serverTitle)
{
if(string.IsNullOrWhiteSpace(ownTitle))return false;
var t=ownTitle.Trim();
// A blank title, the placeholder, or a title equal to the trimmed server one is not sent; e.g. "
// Ride " against "Ride" gives false.
return t!=TitlePlaceholder&&t!=(serverTitle??"").Trim();
}


public static string CannotCheckText=>L.T("cmove.cannot_check");
public static string AlreadyThereText=>L.T("cmove.already");
public static string ReplacedText=>L.T("cmove.replaced");
public static string ReplaceFailedText=>L.T("cmove.replace_failed");
public static string ReplaceUnknownText=>L.T("cmove.replace_unknown");
public static string ReplaceBrokenText(CloudProbe after,int pointsAfter,int serverBefore,int localPoints,bool cleared)
{
// After a replace, an existing copy that was cleared, or whose point count moved from the old
// server count, is reported with both counts.
if(after==CloudProbe.Exists&&(cleared||pointsAfter!=serverBefore))return L.F("cmove.broken_counts",pointsAfter,localPoints);
return after==CloudProbe.Exists?ReplaceFailedText:ReplaceUnknownText;
}

public static string ReplaceQuestion(int serverPoints,int localPoints)
=> serverPoints!=localPoints
    ?L.F("cmove.replace_q.counts",serverPoints,localPoints)
    :L.T("cmove.replace_q.equal");
}
}
