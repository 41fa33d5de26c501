/*
 * Builds the overlay appearance, FPS, GPU and CPU pages of the settings window as stacks of cards
 * whose rows read and write the shared settings object S through getter and setter lambdas.
 * Pro-only controls are gated on Edition.IsPro and shown as locked chips or notes otherwise. The
 * photo handlers update OverlayPhoto and the appearance settings, then RefreshOverlayPhoto saves
 * at once, refreshes the preview and rebuilds the appearance page at the same scroll position. On
 * the FPS page, the threshold sliders and a colour legend are linked through a delegate that is
 * assigned only after the legend exists.
 */
using AcMonitor.Overlay;
using AcMonitor.Settings;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using FormsScreen = System.Windows.Forms.Screen;

namespace AcMonitor.UI;

/// <summary>
/// AC Monitor — окно настроек. Секции — стопки карточек
/// с тоггл-чипами.
/// </summary>
public sealed partial class SettingsWindow : Window
{
    // — Внешний вид —

    private void PageLook()
    {
        SetPageTitle(L.T("Внешний вид"), L.T("Фон, скругление и шрифт оверлея"));

        var card = Card(L.T("Фон оверлея"));
        // All three conditions must hold: Pro edition, the setting switched on, and a loaded
        // brush. If the setting is on but OverlayPhoto.Brush is null, the page falls back to the
        // plain colour row. This flag picks both the rows shown and the photo button's label.
        bool photoActive = Edition.IsPro && S.Appearance.UseBackgroundPhoto && OverlayPhoto.Brush != null;

        // With a photo active, this row is hidden, but the same BgColor property comes back below
        // as the colour of the photo's margins.
        if (!photoActive)
        {
            card.Children.Add(RowColor(L.T("Цвет фона"), () => S.Appearance.BgColor, v => S.Appearance.BgColor = v));
        }
        if (Edition.IsPro)
        {
            // Both labels lead to ChooseOverlayPhoto. Only the text changes with photoActive.
            card.Children.Add(Row(L.T("Фото фона"), ActionButton(L.T(photoActive ? "Заменить фото" : "Выбрать фото"), false, ChooseOverlayPhoto)));
            if (photoActive)
            {
                card.Children.Add(Row(L.T("Однотонный фон"), ActionButton(L.T("Вернуть цвет"), false, RemoveOverlayPhoto)));
                // The photo rows below read and write through this local rather than through
                // S.Appearance directly.
                var appearance = S.Appearance;
                // The segment index is cast straight to OverlayPhotoLayout and back, so the order
                // of the three labels must follow the enum's numeric values.
                card.Children.Add(RowSeg(L.T("Размещение фото"), new[] { L.T("Заполнить"), L.T("Целиком"), L.T("Растянуть") },
                    () => (int)appearance.BackgroundPhotoLayout,
                    v =>
                    {
                        appearance.BackgroundPhotoLayout = (OverlayPhotoLayout)v;
                        // Fit allows at most 100 %. For example, switching to Fit at scale 150
                        // stores 100. The page is then rebuilt so the scale slider shows the new
                        // value. BeginInvoke queues that rebuild until this handler has returned,
                        // instead of replacing controls from inside their own event.
                        if (appearance.BackgroundPhotoLayout == OverlayPhotoLayout.Fit && appearance.BackgroundPhotoScale > 100)
                        {
                            appearance.BackgroundPhotoScale = 100;
                            Dispatcher.BeginInvoke(new Action(RefreshOverlayPhoto));
                        }
                        // Runs on every layout change, whether or not the scale was clamped.
                        _preview.Refresh(true);
                    },
                    L.T("Режим «Целиком» при масштабе 100% показывает всё фото с сохранением пропорций.")));
                // Scale runs from 25 to 250 in steps of 5, the offsets run from −100 to 100, and
                // dimming stops at 90. Each setter casts the slider's double to int and redraws
                // the preview.
                card.Children.Add(RowSlider(L.T("Масштаб фото"), 25, 250, 5, " %", () => appearance.BackgroundPhotoScale, v => { appearance.BackgroundPhotoScale = (int)v; _preview.Refresh(true); }));
                card.Children.Add(RowSlider(L.T("Сдвиг фото по горизонтали"), -100, 100, 1, " %", () => appearance.BackgroundPhotoX, v => { appearance.BackgroundPhotoX = (int)v; _preview.Refresh(true); }));
                card.Children.Add(RowSlider(L.T("Сдвиг фото по вертикали"), -100, 100, 1, " %", () => appearance.BackgroundPhotoY, v => { appearance.BackgroundPhotoY = (int)v; _preview.Refresh(true); }));
                card.Children.Add(RowSlider(L.T("Затемнение фото"), 0, 90, 1, " %", () => appearance.BackgroundPhotoDimming, v => { appearance.BackgroundPhotoDimming = (int)v; _preview.Refresh(true); }));
                card.Children.Add(RowColor(L.T("Цвет полей фото"), () => appearance.BgColor, v => appearance.BgColor = v));
                // After the framing values are reset, the full refresh rebuilds the page so the
                // sliders re-read them.
                var resetPhotoFraming = ActionButton(L.T("Сбросить кадрирование"), false, () =>
                {
                    appearance.ResetPhotoFraming();
                    RefreshOverlayPhoto();
                });
                resetPhotoFraming.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                resetPhotoFraming.Margin = new Thickness(0, 4, 0, 8);
                card.Children.Add(resetPhotoFraming);
            }
        }
        else card.Children.Add(Row(L.T("Фото фона"), ProChip()));
        // Transparency and corner radius sit outside the photo and Pro branches, so they appear in
        // every case.
        card.Children.Add(RowSlider(L.T("Прозрачность фона"), 0, 100, 1, " %", () => S.Appearance.BgTransparency, v => S.Appearance.BgTransparency = (int)v));
        card.Children.Add(RowSlider(L.T("Скругление"), 0, 32, 1, " px", () => S.Appearance.CornerRadius, v => S.Appearance.CornerRadius = (int)v));
        LockNote(card, "Настройка цветов доступна в Pro.");

        var fonts = Card(L.T("Шрифты"));
        if (Edition.IsPro)
        {
            // Каждый шрифт в списке показан «своим начертанием» —
            // так его проще узнать и выбрать на глаз.
            string[] fontNames = OverlayFonts;
            // Dropdown receives the names, the current font's index from Array.IndexOf (−1 when
            // the stored name is not in the list), the stored name, a selection callback, and a
            // factory that renders each item in its own font.
            fonts.Children.Add(Row(L.T("Шрифт"),
                Dropdown(fontNames, Array.IndexOf(fontNames, S.Appearance.FontName), S.Appearance.FontName,
                    i =>
                    {
                        S.Appearance.FontName = fontNames[i];
                        Changed();
                        _preview.Refresh(true);
                        // Перерисовка страницы сбрасывает прокрутку наверх —
                        // возвращаем её туда же, иначе список шрифтов «прыгает».
                        var keep = _scroll.VerticalOffset;
                        ShowPage("look");
                        _scroll.ScrollToVerticalOffset(keep);
                    },
                    f => new System.Windows.Media.FontFamily(fontNames[f])),
                L.T("Каждый шрифт в списке показан своим начертанием.")));
        }
        else
        {
            // The free edition shows a fixed font name here instead of a picker.
            fonts.Children.Add(RowInfo(L.T("Шрифт"), "Segoe UI"));
            // The advertised count is OverlayFonts.Length at the time the page is built.
            LockNote(fonts, L.T("Выбор шрифта оверлея доступен в Pro — ") + OverlayFonts.Length + L.T(" шрифтов на выбор."));
        }
        // Font size is outside the Pro gate and is available in both editions.
        fonts.Children.Add(RowSlider(L.T("Размер шрифта"), 70, 160, 5, " %", () => S.Appearance.FontSizePercent, v => S.Appearance.FontSizePercent = (int)v));
    }

    private void ChooseOverlayPhoto()
    {
        // Edition is checked before the dialog opens and again after it closes, so nothing is
        // written unless Pro still holds.
        if (!Edition.IsPro) return;
        var dialog = new OpenFileDialog
        {
            Title = L.T("Выбрать фото для оверлея"),
            Filter = L.T("Изображения (*.jpg, *.jpeg, *.png, *.bmp)|*.jpg;*.jpeg;*.png;*.bmp")
        };
        // ShowDialog returns a nullable bool. Comparing with true treats both false and null as a
        // cancel.
        if (dialog.ShowDialog(this) != true || !Edition.IsPro) return;
        try
        {
            // The photo is set first, so if Set throws, UseBackgroundPhoto and the framing stay as
            // they were. The filter catches only exceptions that OverlayPhoto.IsImageError
            // accepts, and others propagate.
            OverlayPhoto.Set(dialog.FileName);
            // Framing is reset for each new image, so offsets and scale chosen for the previous
            // photo are not carried over.
            S.Appearance.ResetPhotoFraming();
            S.Appearance.UseBackgroundPhoto = true;
        }
        catch (Exception ex) when (OverlayPhoto.IsImageError(ex))
        {
            App.Log(ex);
            Dialog.Info(this, L.T("Не удалось загрузить фото. Выберите JPG, PNG или BMP до 32 МБ и 50 Мп."));
            return;
        }
        // Reached only on success. The failure branch returns after logging and showing the
        // message.
        RefreshOverlayPhoto();
    }

    private void RemoveOverlayPhoto()
    {
        if (!Edition.IsPro) return;
        try
        {
            // Clear runs before the flag changes. If it fails with an image error,
            // UseBackgroundPhoto stays true and the page is not rebuilt.
            OverlayPhoto.Clear();
            S.Appearance.UseBackgroundPhoto = false;
        }
        catch (Exception ex) when (OverlayPhoto.IsImageError(ex))
        {
            App.Log(ex);
            Dialog.Info(this, L.T("Не удалось удалить фото. Попробуйте ещё раз."));
            return;
        }
        RefreshOverlayPhoto();
    }

    /// <summary>
    /// Shared by choosing, removing and reset of framing, and the Fit clamp. It writes the store
    /// immediately through SaveNow rather than leaving it to a later save, redraws the preview,
    /// then rebuilds the appearance page while keeping the scroll offset.
    /// </summary>
    private void RefreshOverlayPhoto()
    {
        Changed();
        _app.Store.SaveNow();
        _preview.Refresh(true);
        var keep = _scroll.VerticalOffset;
        ShowPage("look");
        _scroll.ScrollToVerticalOffset(keep);
    }

    // — FPS —

    private void PageFps()
    {
        SetPageTitle("FPS", L.T("Кадры, провалы и задержка"));
        // StatusLine receives a getter, so the status text is read from _app.Fps rather than fixed
        // when the page is built.
        StatusLine(() => _app.Fps.Status);

        var show = Card(L.T("Отображать показатели"));
        show.Children.Add(RowToggle(L.T("Показывать FPS"), () => S.Fps.Show, v => S.Fps.Show = v));
        // Each metric page passes its own accent colour to Chips: orange for FPS, green for GPU,
        // blue for CPU.
        var orange = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FF8A2A");
        show.Children.Add(Chips(orange,
            Ch("FPS", () => S.Fps.Fps, v => S.Fps.Fps = v),
            Ch("AVG", () => S.Fps.Avg, v => S.Fps.Avg = v),
            Ch("1% Low", () => S.Fps.Low1, v => S.Fps.Low1 = v),
            Ch("0.1% Low", () => S.Fps.Low01, v => S.Fps.Low01 = v),
            Ch(L.T("Задержка (Latency)"), () => S.Fps.Latency, v => S.Fps.Latency = v),
            Ch(L.T("Процесс/окно"), () => S.Fps.Process, v => S.Fps.Process = v),
            Ch(L.T("API и разрешение"), () => S.Fps.ApiRes, v => S.Fps.ApiRes = v)));

        var alert = Card(L.T("Предупреждение о просадке"));
        alert.Children.Add(RowToggle(L.T("Вспышка при просадке"), () => S.Fps.DropAlert, v => S.Fps.DropAlert = v,
            L.T("Когда FPS падает ниже порога, число FPS коротко вспыхивает красным, а в оверлее появляется подсказка с текущим значением.")));
        // The drop threshold runs from 10 to 240 FPS in steps of 5.
        alert.Children.Add(RowSlider(L.T("Порог просадки"), 10, 240, 5, " FPS", () => S.Fps.DropBelow, v => S.Fps.DropBelow = (int)v));
        alert.Children.Add(Note(L.T("Совет: ставьте порог чуть ниже частоты вашего монитора или привычного FPS в игре. Повторная вспышка — не чаще раза в 5 секунд.")));
        alert.Children.Add(RowToggle(L.T("Предупреждать о проблемах"), () => S.General.ProblemAlerts, v => S.General.ProblemAlerts = v,
            L.T("Строка в оверлее, если во время игры: процессор или видеокарта перегреваются и сбрасывают частоты (троттлинг), видеопамять или ОЗУ заполнены, SSD горячее 70 °C. К подсказке о просадке добавляется вероятная причина. Всё попадает в «Историю» сессии.")));

        // Цвет числа FPS — на страницу сразу с предупреждением о просадке.
        var coloring = Card(L.T("Цвет числа FPS"));
        coloring.Children.Add(RowToggle(L.T("Цвет по значению"), () => S.Fps.ColorByValue, v => S.Fps.ColorByValue = v,
            L.T("Число FPS меняет цвет: ниже нижнего порога — красное, между порогами — жёлтое, выше верхнего — зелёное.")));
        // Declared as null first because the slider setters below must capture it before the
        // legend runs exist. The null-conditional call makes any setter that fires before the
        // assignment skip the legend update.
        Action? relegend = null;
        coloring.Children.Add(RowSlider(L.T("Нижний порог (красный)"), 10, 240, 5, " FPS", () => S.Fps.FpsLow,
            v => { S.Fps.FpsLow = (int)v; if (S.Fps.FpsHigh < S.Fps.FpsLow + 5) S.Fps.FpsHigh = S.Fps.FpsLow + 5; relegend?.Invoke(); }));
        coloring.Children.Add(RowSlider(L.T("Верхний порог (зелёный)"), 30, 360, 5, " FPS", () => S.Fps.FpsHigh,
            v => { S.Fps.FpsHigh = Math.Max((int)v, S.Fps.FpsLow + 5); relegend?.Invoke(); }));
        var legend = new System.Windows.Controls.TextBlock
        {
            FontSize = 12.5, Margin = new Thickness(0, 4, 0, 6), TextWrapping = System.Windows.TextWrapping.Wrap
        };
        // The initial texts are built from the current thresholds. relegend rebuilds the same
        // three strings, so any change to their format must be made in both places.
        var red = new System.Windows.Documents.Run(L.T("● ниже ") + S.Fps.FpsLow) { Foreground = B("#FF4D4D") };
        var yellow = new System.Windows.Documents.Run("    ● " + S.Fps.FpsLow + "–" + S.Fps.FpsHigh) { Foreground = B("#FFB020") };
        var green = new System.Windows.Documents.Run(L.T("    ● от ") + S.Fps.FpsHigh + L.T(" и выше")) { Foreground = B("#3DDC84") };
        legend.Inlines.Add(red);
        legend.Inlines.Add(yellow);
        legend.Inlines.Add(green);
        // The runs are captured by reference, so updating their Text changes the visible legend
        // without rebuilding the page.
        relegend = () => { red.Text = L.T("● ниже ") + S.Fps.FpsLow; yellow.Text = "    ● " + S.Fps.FpsLow + "–" + S.Fps.FpsHigh; green.Text = L.T("    ● от ") + S.Fps.FpsHigh + L.T(" и выше"); };
        coloring.Children.Add(legend);

        var fpsAppearance = Card(L.T("Внешний вид"));
        fpsAppearance.Children.Add(RowColor(L.T("Цвет текста"), () => S.Fps.TextColor, v => S.Fps.TextColor = v));
        fpsAppearance.Children.Add(RowColor(L.T("Цвет значений"), () => S.Fps.ValueColor, v => S.Fps.ValueColor = v));
        LockNote(fpsAppearance, "Настройка цветов доступна в Pro.");

        // Card is called only to add the explanatory note. Its returned panel is not kept.
        Card(L.T("Как считается")).Children.Add(Note(
            L.T("FPS считается напрямую по событиям Windows (ETW): AcMonitor слушает только вызовы Present от DirectX — это всего сотни событий в секунду, ") +
            L.T("поэтому кадры не теряются даже при полной загрузке процессора. Учитываются все кадры на экране, включая генерацию кадров DLSS / FSR / XeSS. ") +
            L.T("В игру ничего не внедряется — античиты не реагируют. 1% / 0.1% Low — по последним ~4000 кадрам. ") +
            L.T("Latency появится, когда игра её отдаёт; пока строка скрывается, если значения нет.")));
    }

    // — Видеокарта —

    private void PageGpu()
    {
        SetPageTitle(L.T("Видеокарта"), L.T("Показатели видеокарты"));
        // The chip's getter shows a placeholder while the snapshot's GPU name is null or empty,
        // and the name once it is known.
        HardwareChip(() => string.IsNullOrEmpty(_app.Hw.Snapshot.GpuName) ? L.T("Видеокарта определяется…") : _app.Hw.Snapshot.GpuName);

        var show = Card(L.T("Показатели"));
        show.Children.Add(RowToggle(L.T("Показывать блок «Видеокарта»"), () => S.Gpu.Show, v => S.Gpu.Show = v));
        var green = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#3DDC84");
        show.Children.Add(Chips(green,
            Ch(L.T("Загрузка"), () => S.Gpu.Load, v => S.Gpu.Load = v),
            Ch(L.T("Температура"), () => S.Gpu.Temp, v => S.Gpu.Temp = v),
            Ch(L.T("Частота"), () => S.Gpu.Clock, v => S.Gpu.Clock = v),
            Ch(L.T("Напряжение"), () => S.Gpu.Voltage, v => S.Gpu.Voltage = v),
            Ch(L.T("Потребление"), () => S.Gpu.Power, v => S.Gpu.Power = v),
            Ch(L.T("Обороты вент."), () => S.Gpu.FanRpm, v => S.Gpu.FanRpm = v),
            Ch(L.T("Обороты вент. в %"), () => S.Gpu.FanPct, v => S.Gpu.FanPct = v),
            Ch(L.T("Температура горячей точки ГП"), () => S.Gpu.Hotspot, v => S.Gpu.Hotspot = v),
            Ch(L.T("Температура памяти"), () =>S.Gpu.MemTemp, v => S.Gpu.MemTemp = v),
            Ch(L.T("Память GPU"), () =>S.Gpu.MemClock, v => S.Gpu.MemClock = v),
            Ch(L.T("Видеопамять"), () => S.Gpu.Vram, v => S.Gpu.Vram = v)));
        show.Children.Add(Note(L.T("Напряжение и температуру памяти драйвер NVIDIA на игровых видеокартах (GeForce) не отдаёт — если датчика нет, строка в оверлее просто не показывается.")));

        var gAppearance = Card(L.T("Внешний вид"));
        gAppearance.Children.Add(RowColor(L.T("Цвет заголовка"), () => S.Gpu.HeaderColor, v => S.Gpu.HeaderColor = v));
        gAppearance.Children.Add(RowColor(L.T("Цвет подписей"), () => S.Gpu.LabelColor, v => S.Gpu.LabelColor = v));
        gAppearance.Children.Add(RowColor(L.T("Цвет значений"), () => S.Gpu.ValueColor, v => S.Gpu.ValueColor = v));
        // The custom name is entered as text and written directly to S.Gpu.CustomName.
        gAppearance.Children.Add(RowText(L.T("Пользовательское название"), () => S.Gpu.CustomName, v => S.Gpu.CustomName = v));
        LockNote(gAppearance, "Настройка цветов доступна в Pro.");

        var gAlerts = Card(L.T("Пороги предупреждений"));
        gAlerts.Children.Add(RowToggle(L.T("Цветовая индикация загрузки GPU"), () => S.Gpu.LoadColoring, v => S.Gpu.LoadColoring = v,
            L.T("Значение загрузки меняет цвет: до 70 % — зелёный, 70–90 % — жёлтый, от 90 % — красный.")));
        // TempThresholds takes the warning and critical getters and setters as pairs. The CPU page
        // uses the same helper with its own properties.
        TempThresholds(gAlerts, () => S.Gpu.TempWarn, v => S.Gpu.TempWarn = v, () => S.Gpu.TempCrit, v => S.Gpu.TempCrit = v);
        // HeatBlink lives in S.General, not S.Gpu, so this toggle and the one on the CPU page
        // control the same setting.
        gAlerts.Children.Add(RowToggle(L.T("Мигать при перегреве"), () => S.General.HeatBlink, v => S.General.HeatBlink = v,
            L.T("Выше критической температуры значение мигает красным — перегрев сразу заметен в игре.")));
    }

    // — Процессор —

    private void PageCpu()
    {
        SetPageTitle(L.T("Процессор"), L.T("Показатели процессора"));
        HardwareChip(() => string.IsNullOrEmpty(_app.Hw.Snapshot.CpuName) ? L.T("Процессор определяется…") : _app.Hw.Snapshot.CpuName);
        // The PawnIo card appears only when App.PawnIoInstalled reports false. It is checked each
        // time the page is built.
        if (!App.PawnIoInstalled()) PawnIoCard();

        var show = Card(L.T("Показатели"));
        show.Children.Add(RowToggle(L.T("Показывать блок «Процессор»"), () => S.Cpu.Show, v => S.Cpu.Show = v));
        var blue = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#4EA3FF");
        // The chip order sets the order shown on the page. Each chip reads and writes its own
        // S.Cpu flag.
        show.Children.Add(Chips(blue,
            Ch(L.T("Загрузка"), () => S.Cpu.Load, v => S.Cpu.Load = v),
            Ch(L.T("Температура"), () => S.Cpu.Temp, v => S.Cpu.Temp = v),
            Ch(L.T("Частота"), () => S.Cpu.Clock, v => S.Cpu.Clock = v),
            Ch(L.T("Потребление"), () => S.Cpu.Power, v => S.Cpu.Power = v),
            Ch(L.T("Обороты вент."), () => S.Cpu.FanRpm, v => S.Cpu.FanRpm = v),
            Ch(L.T("Обороты вент. в %"), () => S.Cpu.FanPct, v => S.Cpu.FanPct = v),
            Ch(L.T("Температуры кристаллов (CCD)"), () => S.Cpu.CcdTemps, v => S.Cpu.CcdTemps = v),
            Ch(L.T("Эффективная частота"), () =>S.Cpu.EffClock, v => S.Cpu.EffClock = v),
            Ch(L.T("График загрузки по ядрам"), () =>S.Cpu.CoreLoadGraph, v => S.Cpu.CoreLoadGraph = v),
            Ch(L.T("Частоты по ядрам"), () =>S.Cpu.CoreClocks, v => S.Cpu.CoreClocks = v)));
        show.Children.Add(Note(L.T("Обороты вентилятора процессора читаются с материнской платы — включайте, только если нужно (это дополнительный опрос датчиков).")));

        var cAppearance = Card(L.T("Внешний вид"));
        cAppearance.Children.Add(RowColor(L.T("Цвет заголовка"), () => S.Cpu.HeaderColor, v => S.Cpu.HeaderColor = v));
        cAppearance.Children.Add(RowColor(L.T("Цвет подписей"), () => S.Cpu.LabelColor, v => S.Cpu.LabelColor = v));
        cAppearance.Children.Add(RowColor(L.T("Цвет значений"), () => S.Cpu.ValueColor, v => S.Cpu.ValueColor = v));
        // Only the CPU page has a graph colour row, alongside its per-core load graph chip.
        cAppearance.Children.Add(RowColor(L.T("Цвет графика"), () => S.Cpu.GraphColor, v => S.Cpu.GraphColor = v));
        cAppearance.Children.Add(RowText(L.T("Пользовательское название"), () => S.Cpu.CustomName, v => S.Cpu.CustomName = v));
        LockNote(cAppearance, "Настройка цветов доступна в Pro.");

        var cAlerts = Card(L.T("Пороги предупреждений"));
        cAlerts.Children.Add(RowToggle(L.T("Цветовая индикация загрузки CPU"), () => S.Cpu.LoadColoring, v => S.Cpu.LoadColoring = v,
            L.T("Значение загрузки меняет цвет: до 70 % — зелёный, 70–90 % — жёлтый, от 90 % — красный.")));
        TempThresholds(cAlerts, () => S.Cpu.TempWarn, v => S.Cpu.TempWarn = v, () => S.Cpu.TempCrit, v => S.Cpu.TempCrit = v);
        // This is the same S.General.HeatBlink setting as on the GPU page, so changing it here
        // changes it there too.
        cAlerts.Children.Add(RowToggle(L.T("Мигать при перегреве"), () => S.General.HeatBlink, v => S.General.HeatBlink = v,
            L.T("Выше критической температуры значение мигает красным — перегрев сразу заметен в игре.")));
    }
}
