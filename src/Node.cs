/*
 * Reads typed fields from JSON nodes, returning defaults instead of throwing when a field is
 * missing or has the wrong type. It also defines an exception that carries a numeric status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace EvraNex;

sealed class ApiException(int status, string message) : Exception(message)
{
    public int Status { get; } = status;
}

static class Node
{
    /// <summary>
    /// A null node, a missing key or a non-string value all give "", so {"a":5} read as "a" returns
    /// "".
    /// </summary>
    public static string Text(this JsonNode? node, string key) =>
        node?[key] is JsonValue value && value.TryGetValue<string>(out var text) ? text : "";
    public static bool? Bool(this JsonNode? node, string key) =>
        node?[key] is JsonValue value && value.TryGetValue<bool>(out var flag) ? flag : null;
    public static int Int(this JsonNode? node, string key) =>
        node?[key] is JsonValue value && value.TryGetValue<int>(out var number) ? number : 0;
    /// <summary>
    /// Non-finite values also fall back to 0.
    /// </summary>
    public static double Number(this JsonNode? node, string key) =>
        node?[key] is JsonValue value && value.TryGetValue<double>(out var number) && double.IsFinite(number) ? number : 0;
    /// <summary>
    /// OfType drops null array entries.
    /// </summary>
    public static IEnumerable<JsonNode?> Rows(this JsonNode? node) => node is JsonArray array ? array.OfType<JsonNode>() : [];
    /// <summary>
    /// Returns the "data" member only when it is an object, so {"data":[1]} comes back whole.
    /// </summary>
    public static JsonNode? Unwrap(this JsonNode? node) => node?["data"] as JsonObject ?? node;
}
