namespace ZalveVik.Core
{
    /// <summary>
    /// Описание страны для фильтра серверов: код, подпись, флаг, ключевые слова и токены.
    /// </summary>
    public sealed record CountryPattern(
        string Code,
        string LabelRu,
        string FlagEmoji,
        string[] Keywords,
        string[] TokenCodes)
    {
        /// <summary>
        /// Chip text, for example "DE • Германия".
        /// </summary>
        public string DisplayChip => $"{Code} • {LabelRu}";
    }
}
