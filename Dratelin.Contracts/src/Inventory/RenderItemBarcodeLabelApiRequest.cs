/*
 * Request to render an item's barcode label; OutputMode defaults to PNG_1BIT.
 */
namespace Dratelin.Contracts.Inventory;

public sealed record RenderItemBarcodeLabelApiRequest(string OutputMode = "PNG_1BIT");
