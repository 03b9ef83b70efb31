/*
 * One persisted observability row, holding its envelope and payload as JSON text with an id, type
 * and timestamps.
 */
using System;
using System.Data.Common;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Serilog;

namespace IceWhisper.Core.Observability;

public sealed record StoredEvent(
    string Id,
    string Timestamp,
    ObservabilityEventType Type,
    string EnvelopeJson,
    string PayloadJson,
    double CreatedAt);
