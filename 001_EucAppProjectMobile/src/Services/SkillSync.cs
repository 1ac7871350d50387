/*
 * Declares the kinds of skill-sync decision and a plan pairing a kind with an optional upload and
 * a reason.
 */
using System.Text.Json;
using EucAppProject.Shared;

namespace EucAppProject.Mobile.Services;

/// <summary>Род решения отправки.</summary>
public enum SkillSyncKind { None, Sent, Failed, Upload, Delete }

public sealed class SkillSyncPlan { public SkillSyncKind Kind; public SkillUpload? Upload; public string Why = ""; }
