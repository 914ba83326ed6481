/*
 * Recognises barcodes printed by a weighing scale and splits them into a product code and a weight
 * or price value, driven by settings read through Db.Setting on every call. TryParse strips
 * non-digits, checks that the feature is enabled, matches a configured prefix, then cuts
 * fixed-width product and value fields right after it. ReadInt and ReadDecimal turn setting text
 * into bounded numbers with fallbacks. Any failed step returns false with the default result,
 * Quantity 1 and Mode weight.
 */
using System;
using System.Linq;

namespace ZenmeDex;

/// <summary>
/// Terazi etiketinden çözülen ürün/stok kodu, adet (kg) ve işlemde kullanılacak yeni birim fiyat.
/// </summary>
public sealed class ScaleBarcodeResult
{
    /// <summary>
    /// Set only in price mode, to the decoded value divided by the divisor; null in weight mode.
    /// </summary>
    public decimal? PriceOverride { get; init; }

    public string RawBarcode { get; init; } = "";
    public string ProductCode { get; init; } = "";

    /// <summary>Barkod alanı ağırlık ise kg cinsinden miktar; fiyat ise 1.</summary>
    public decimal Quantity { get; init; } = 1m;

    /// <summary>weight veya price</summary>
    public string Mode { get; init; } = "weight";
}

/// <summary>
/// Ayarlar: scale_enabled, scale_prefixes (varsayılan 20-29), ürün kodu 5 hane + ağırlık/fiyat 5 hane (varsayılan), bölen scale_divisor (1000 = gram/kg), scale_value_mode.
/// </summary>
public static class ScaleBarcodeParser
{
    /// <returns>Barkod tereziden geldiyse true; kullanıcı terazi etiketi aramıyorsa false.</returns>
    public static bool TryParse(string raw, out ScaleBarcodeResult result)
    {
        result = new ScaleBarcodeResult();
        // Dropping non-digits first keeps field positions stable when spaces or letters are
        // scanned; a null input becomes an empty string.
        raw = new string((raw ?? "").Where(char.IsDigit).ToArray());

        if (Db.Setting("scale_enabled", "1") != "1")
            return false;

        var prefixes = Db.Setting("scale_prefixes", "20,21,22,23,24,25,26,27,28,29")
            .Split(',').Select(p => p.Trim()).Where(p => p.Length > 0).ToArray();

        // The first prefix in settings order that matches wins, so with overlapping entries such
        // as 2 and 21 the earlier one is used.
        var prefix = prefixes.FirstOrDefault(raw.StartsWith);

        if (string.IsNullOrWhiteSpace(prefix))
            return false;

        int productDigits = ReadInt("scale_product_digits", 5, 1, 8);
        int valueDigits = ReadInt("scale_value_digits", 5, 1, 8);
        int minLength = prefix.Length + productDigits + valueDigits;

        // Digits past minLength, such as a check digit, are ignored. With defaults, 2012345012508
        // splits into prefix 20, product 12345 and value 01250.
        if (raw.Length < minLength)
            return false;

        string product = raw.Substring(prefix.Length, productDigits);

        string valueText = raw.Substring(
            prefix.Length + productDigits,
            valueDigits
        );

        if (!decimal.TryParse(valueText, out var numericValue))
            return false;

        // With divisor 1000 the value 01250 becomes 1.25; a zero or negative setting falls back to
        // 1000.
        decimal divisor = ReadDecimal("scale_divisor", 1000m);

        if (divisor <= 0)
            divisor = 1000m;

        string mode = Db.Setting("scale_value_mode", "weight").Trim().ToLowerInvariant();

        // Weight mode keeps quantity at least 0.001, so a zero value still yields a positive
        // amount. Any mode other than price is handled as weight but stored in Mode as written.
        result = new ScaleBarcodeResult
        {
            RawBarcode = raw,
            ProductCode = product,
            Quantity = mode == "price" ? 1m : Math.Max(0.001m, numericValue / divisor),
            PriceOverride = mode == "price" ? numericValue / divisor : null,
            Mode = mode
        };

        return true;
    }

    /// <summary>
    /// Unparsable settings use the fallback and the result is clamped, so a digits setting of 12
    /// becomes 8.
    /// </summary>
    private static int ReadInt(string key, int fallback, int min, int max) =>
        Math.Clamp(
            int.TryParse(Db.Setting(key, fallback.ToString()), out var v)
                ? v
                : fallback,
            min,
            max
        );

    /// <summary>
    /// Turning dots into commas before tr-TR parsing lets both 0.5 and 0,5 read as 0.5.
    /// </summary>
    private static decimal ReadDecimal(string key, decimal fallback) =>
        decimal.TryParse(
            Db.Setting(key, fallback.ToString()).Replace('.', ','),
            System.Globalization.NumberStyles.Number,
            System.Globalization.CultureInfo.GetCultureInfo("tr-TR"),
            out var v
        )
            ? v
            : fallback;
}
