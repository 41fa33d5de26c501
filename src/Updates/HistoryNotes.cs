using AcMonitor.Monitoring;

namespace AcMonitor.Updates;

/// <summary>Новая заметка для записей истории; null — убрать заметку.</summary>
public sealed record HistoryNoteChange(SessionRecord[] Records, string? Note);

/// <summary>Итог правки: сохранено ли на этом ПК и, если облачная копия ещё не обновлена, почему.</summary>
public sealed record HistorySyncResult(bool LocalUpdated, string Error);
