/*
 * Immutable records carrying the booking setup, individual bookings and booking invites, with
 * value equality.
 */
using System;
using System.Collections.Generic;

namespace PhoneCrmPc.Core.Sync;

public sealed record BookingConfig(
    bool Enabled, string Title, int SlotMinutes, int LeadHours,
    int HorizonDays, string Tz,
    IReadOnlyDictionary<string, List<string[]>> Week,
    string Url);

public sealed record Booking(
    string Id, string Name, string Phone, string Email, string Note,
    DateTime StartAt, DateTime EndAt, string Status);

/// <summary>
/// OpenedAt and BookedAt are nullable, so an invite can exist before it is opened or booked.
/// </summary>
public sealed record BookingInvite(
    string Token, string? ContactId, string Name, string Phone, string Url,
    DateTime CreatedAt, DateTime? OpenedAt, DateTime? BookedAt);
