/*
 * Builds the account section of the settings window in WPF. When signed in it shows a profile card
 * with plan status, device usage, a promo code editor and invite actions; when signed out it shows
 * browser sign-in, Telegram sign-in and email registration. AccountBlock assembles the controls
 * and wires their handlers, and PopulateRegistration and AccountPromo fill its sub-panels.
 * LoadAboutProfile runs once the card loads and updates the name, initials, photo, promo line,
 * invite text and device button that were already built. After the account state changes, several
 * handlers rebuild the whole page through BuildAboutBody and SelectVisual instead of updating
 * these controls, and server JSON is read through explicit ValueKind checks.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace AcMonitor.UI;

public sealed partial class SettingsWindow : Window
{
	private void AccountBlock(StackPanel card)
	{
		// The outer frame is styled for the signed-out layout; the signed-in branch strips its
		// background, border and padding because the inner profile border then provides the
		// framing.
		var container = new Border
		{
			Background = Theme.Field,
			BorderBrush = Theme.Line,
			BorderThickness = new Thickness(1),
			CornerRadius = new CornerRadius(10),
			Padding = new Thickness(14, 12, 14, 8),
			Margin = new Thickness(0, 2, 0, 10),
		};
		var stack = new StackPanel();
		container.Child = stack;

		var top = new Grid();
		top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		top.ColumnDefinitions.Add(new ColumnDefinition());
		// The initials sit under the photo in the same grid cell, so they remain visible until a
		// photo is loaded and made visible.
		var initials = new TextBlock
		{
			Text = ProfileInitials(Account.Name),
			FontSize = 18,
			FontWeight = FontWeights.SemiBold,
			Foreground = Theme.Key,
			HorizontalAlignment = HorizontalAlignment.Center,
			VerticalAlignment = VerticalAlignment.Center,
		};
		var photo = new Image { Width = 54, Height = 54, Stretch = Stretch.UniformToFill, Visibility = Visibility.Collapsed };
		// The clip is a circle of radius 27 centred at (27, 27), so the 54×54 square is shown as a
		// round avatar.
		var avatarBody = new Grid { Width = 54, Height = 54, Background = AboutAvatarBackground, Clip = new System.Windows.Media.EllipseGeometry(new Point(27, 27), 27, 27) };
		avatarBody.Children.Add(initials);
		avatarBody.Children.Add(photo);
		var avatar = new Button
		{
			Content = avatarBody,
			Template = AboutAvatarTemplate,
			Cursor = System.Windows.Input.Cursors.Hand,
			ToolTip = L.T("Профиль на сайте"),
			Margin = new Thickness(0, 0, 13, 0),
			VerticalAlignment = VerticalAlignment.Center,
		};
		AutomationProperties.SetName(avatar, L.T("Профиль на сайте"));
		avatar.Click += (s, e) => Account.OpenSite("profile");
		var topText = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
		Grid.SetColumn(topText, 1);
		top.Children.Add(topText);
		var status = new TextBlock
		{
			FontSize = 12.5,
			Foreground = Theme.Sub,
			TextWrapping = TextWrapping.Wrap,
			Margin = new Thickness(0, 0, 0, 8),
			Visibility = Visibility.Collapsed,
		};
		// Both branches share btnRow and status, but place them in different parents and at
		// different positions.
		var btnRow = new WrapPanel();
		if (Account.SignedIn)
		{
			// These are declared nullable because LoadAboutProfile and UpdateDeviceUsage take them
			// as optional, but this branch always assigns both before they are used.
			TextBlock? deviceNotice = null;
			Button? devicesButton = null;
			var profileBlock = new StackPanel();
			profileBlock.Children.Add(top);
			profileBlock.Children.Add(btnRow);
			btnRow.Margin = new Thickness(0, 11, 0, 0);
			var profile = new Border
			{
				Background = AboutProfileBackground,
				BorderBrush = B("#634B39"),
				BorderThickness = new Thickness(1),
				CornerRadius = new CornerRadius(12),
				Padding = new Thickness(13, 11, 9, 6),
				Child = profileBlock,
			};
			stack.Children.Add(profile);
			container.Background = Brushes.Transparent;
			container.BorderThickness = new Thickness(0);
			container.Padding = new Thickness(0);
			container.Margin = new Thickness(0, 0, 0, 2);
			top.Children.Add(avatar);
			var name = new TextBlock
			{
				Text = Account.Name,
				FontSize = 20,
				FontWeight = FontWeights.SemiBold,
				Foreground = Theme.Text,
				TextWrapping = TextWrapping.Wrap,
			};
			topText.Children.Add(name);
			devicesButton = AboutButton(L.T("Мои ПК"), false, () => Account.OpenSite("profile#devices-title"), icon: "device");
			deviceNotice = AboutText(L.T("Все места заняты. Чтобы подключить новый ПК, отключите один из подключённых."), new Thickness(0, 2, 0, 5));
			deviceNotice.Foreground = Theme.Key;
			deviceNotice.Visibility = Visibility.Collapsed;
			var promoBox = new StackPanel();
			// AccountPromo returns its saved-code TextBlock, which is passed on so
			// LoadAboutProfile can fill it after the server answers.
			TextBlock promo = AccountPromo(promoBox);
			var promoCard = new Border
			{
				Background = Theme.Field,
				BorderBrush = Theme.Line,
				BorderThickness = new Thickness(1),
				CornerRadius = new CornerRadius(10),
				Margin = new Thickness(0, 10, 0, 10),
				Padding = new Thickness(11, 9, 11, 9),
				Child = promoBox,
			};
			// The value 3 is the default shown before the profile loads; LoadAboutProfile replaces
			// the text when the server sends a positive refDays.
			TextBlock inviteBonus = AboutText(string.Format(L.T("После первой покупки друга вы оба получите по {0} дн. Pro."), 3), new Thickness(0, 1, 0, 0));
			var profileActions = new WrapPanel();
			profileActions.Children.Add(AboutButton(L.T("Подарить Pro"), false, OpenGiftPurchase, false, "gift"));
			profileActions.Children.Add(AboutButton(L.T("Пригласить друга"), false, () => Account.OpenBot("ref"), false, "register"));
			card.Loaded += async (s, e) =>
			{
				await LoadAboutProfile(name, initials, photo, promo, inviteBonus, devicesButton, deviceNotice);
				// Cancellation or a slow first request must not leave the settings open
				// without a button that starts the Telegram sign-in again.
				if (!Account.SignedIn) BuildAboutBody();
			};

			// The first match wins: a lifetime plan, then an active plan with a known end shown in
			// local time using the "g" short date-and-time pattern, then not active. An active
			// plan without SubEndsUtc falls through to the not-active text.
			var state = Account.Forever ? L.T("Pro навсегда") :
				(Account.ProActive && Account.SubEndsUtc is { } end ? L.T("Pro до ") + end.ToLocalTime().ToString("g") : L.T("Pro не активен"));
			var statusTags = new WrapPanel
			{
				Margin = new Thickness(0, 6, 0, 0),
			};
			// The plan tag is coloured green only while ProActive is true, and otherwise uses the
			// muted theme colours.
			statusTags.Children.Add(AboutAccountTag(state, "\uE73E", Account.ProActive ? B("#73E9AE") : Theme.Sub, Account.ProActive ? B("#173DDC84") : Theme.FieldOn, Theme.Line));
			statusTags.Children.Add(AboutAccountTag(L.T("Этот ПК: ") + Account.PcName, "\uE7F4", B("#9FC2EF"), B("#253656"), B("#324661")));
			topText.Children.Add(statusTags);
			// When PassValid is false, the warning shows the last successful sync time in local
			// time as day.month.year hours:minutes.
			if (!Account.PassValid)
			{
				status.Text = L.T("Нет связи с сервером подписок с ") + Account.LastSyncUtc!.Value.ToLocalTime().ToString("dd.MM.yyyy HH:mm") + L.T(". Подключитесь к интернету и нажмите «Обновить».");
				status.Foreground = B("#FFB020");
				status.Visibility = Visibility.Visible;
			}
			// The buy or extend button is left out for lifetime plans and for accounts without
			// Telegram, and its label depends on whether Pro is currently active.
			if (Account.HasTelegram && !Account.Forever)
				btnRow.Children.Add(AboutButton(Account.ProActive ? L.T("Продлить в Telegram") : L.T("Купить Pro в Telegram"), true, () => Account.OpenBot("buy")));
			btnRow.Children.Add(AboutButton(L.T("Профиль на сайте"), false, () => Account.OpenSite("profile"), icon: "web"));
			btnRow.Children.Add(devicesButton);
			// The button is declared before it is assigned so that its own click handler can
			// disable it and later re-enable it.
			Button? upd = null;
			upd = AboutButton(L.T("Обновить"), false, () =>
			{
				upd!.IsEnabled = false;
				Async.Run(async () =>
				{
					// IgnoreServerError is held true only for this refresh, and the finally block
					// resets it even when RefreshAsync throws.
					Account.IgnoreServerError = true;
					try { await Account.RefreshAsync(); }
					finally { Account.IgnoreServerError = false; }
					// If the window closed during the refresh, the page is not rebuilt.
					if (!IsLoaded) return;
					// The page is rebuilt on the UI thread, so every control made in this call is
					// replaced by ones that reflect the refreshed account state.
					Dispatcher.Invoke(() => { BuildAboutBody(); SelectVisual(About); });
				}, () => upd!.IsEnabled = true);
			}, icon: "refresh");
			btnRow.Children.Add(upd);
			profileBlock.Children.Add(deviceNotice);
			status.Margin = new Thickness(0, 6, 0, 0);
			stack.Children.Add(status);
			stack.Children.Add(promoCard);
			stack.Children.Add(profileActions);
			stack.Children.Add(inviteBonus);

			// Sign-out goes at the bottom, right-aligned under a one-pixel top divider.
			var signout = AboutButton(L.T("Выйти"), false, SignOut, true, "logout");
			signout.HorizontalAlignment = HorizontalAlignment.Right;
			signout.Margin = new Thickness(0);
			stack.Children.Add(new Border
			{
				BorderBrush = Theme.Line,
				BorderThickness = new Thickness(0, 1, 0, 0),
				Padding = new Thickness(0, 8, 0, 0),
				Margin = new Thickness(0, 10, 0, 0),
				Child = signout,
			});
		}
		else
		{
			top.Margin = new Thickness(0, 0, 0, 8);
			stack.Children.Add(top);
			topText.Children.Add(AboutText(L.T("Войдите или зарегистрируйтесь, чтобы подключить этот ПК."), new Thickness(0, 2, 0, 0)));
			var cancel = AboutButton(L.T("Отмена"), false, SoftClose);
			cancel.Visibility = Visibility.Collapsed;
			var manageDevices = AboutButton(L.T("Мои ПК"), false, () => Account.OpenSite("profile#devices-title"), icon: "device");
			manageDevices.Visibility = Visibility.Collapsed;
			var buttons = new WrapPanel();
			// Browser sign-in shows Cancel and the busy indicator for the length of the attempt;
			// Cancel itself calls SoftClose.
			buttons.Children.Add(AboutButton(L.T("Войти через браузер"), true, () =>
			{
				cancel.Visibility = Visibility.Visible;
				BusyStart(L.T("Вход в ") + Edition.AppName + "…");
				Async.Run(async () =>
				{
					string error;
					// Each attempt stores a new _login instance and passes its Token to
					// StartAsync. An empty returned string means success, and any other string is
					// the error text to show.
					try { error = await Account.StartAsync((_login = new()).Token); }
					finally { BusySet(false); cancel.Visibility = Visibility.Collapsed; }
					if (error.Length == 0) return;
					Dispatcher.Invoke(() =>
					{
						if (!IsLoaded) return;
						status.Text = error;
						status.Foreground = B("#FFB020");
						status.Visibility = Visibility.Visible;
						BuildAboutBody();
						SelectVisual(About);
					});
				});
			}, icon: "web"));
			// Telegram sign-in opens the bot and then closes the window softly if it is still
			// loaded.
			buttons.Children.Add(AboutButton(L.T("Войти через Telegram"), false, () => { Account.OpenBot(); Dispatcher.Invoke(() => { if (IsLoaded) SoftClose(); }); }, icon: "send"));
			var registration = new StackPanel { Visibility = Visibility.Collapsed };
			// The Registration button only toggles the email form between visible and collapsed.
			buttons.Children.Add(AboutButton(L.T("Регистрация"), false, () => registration.Visibility = registration.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible, icon: "register"));
			// The onLimit callback hides all sign-in buttons and reveals the device-management
			// button.
			PopulateRegistration(registration, buttons, () => { buttons.Visibility = Visibility.Collapsed; manageDevices.Visibility = Visibility.Visible; });
			stack.Children.Add(buttons);
			stack.Children.Add(registration);
			btnRow.Children.Add(cancel);
			btnRow.Children.Add(manageDevices);
			stack.Children.Add(status);
			stack.Children.Add(btnRow);
		}
		card.Children.Add(container);
	}

	/// <summary>
	/// Runs a two-stage form inside one text box: the email stage allows 100 characters and the
	/// code stage allows 6. Both stages send the box's text through StartRegistrationAsync, and the
	/// result flags decide what happens next. The captured locals challenge and email hold the
	/// per-attempt state.
	/// </summary>
	private void PopulateRegistration(StackPanel form, WrapPanel signInButtons, Action onLimit)
	{
		var label = AboutText(L.T("Электронная почта"), new Thickness(0, 0, 0, 5));
		var input = new TextBox { MaxLength = 100, MinHeight = 34, Padding = new Thickness(8, 4, 8, 4), Background = Theme.Card, Foreground = Theme.Text, BorderBrush = Theme.Line, CaretBrush = Theme.Text, VerticalContentAlignment = VerticalAlignment.Center };
		AutomationProperties.SetName(input, label.Text);
		var message = AboutText("", new Thickness(0, 6, 0, 6));
		string challenge = "";
		string email = "";
		var buttons = new WrapPanel();
		Button? submit = null;
		// Submit stays disabled while the request is pending, and the finally block re-enables it
		// even if the request throws.
		submit = AboutButton(L.T("Отправить код"), true, async () =>
		{
			if (submit == null) return;
			submit.IsEnabled = false;
			message.Text = L.T("Отправляем настоящее письмо…");
			Account.RegistrationResult result;
			try { result = await Account.StartRegistrationAsync(input.Text); }
			finally { submit.IsEnabled = true; }
			// A sent email switches to code entry: the label is removed, then reinserted empty at
			// index 0, the box is cleared and limited to 6 characters, and the sign-in buttons
			// above are hidden.
			if (result.Sent)
			{
				email = result.Email;
				challenge = result.Challenge;
				form.Children.Remove(label);
				input.Text = "";
				input.CharacterCasing = CharacterCasing.Normal;
				input.MaxLength = 6;
				submit.Content = L.T("Подтвердить");
				message.Text = result.Retry ? L.T("Письмо уже отправлено. Введите его код.") : L.T("Письмо отправлено. Введите 6-значный код.");
				label.Text = "";
				form.Children.Insert(0, label);
				signInButtons.Visibility = Visibility.Collapsed;
				input.Focus();
				return;
			}
			// A completed registration rebuilds the page, but only if the window is still loaded.
			if (result.Complete)
			{
				if (!IsLoaded) return;
				BuildAboutBody();
				SelectVisual(About);
				return;
			}
			// Any other result shows the server message and selects the input so it can be
			// retyped; if the device limit was reached, onLimit also runs.
			message.Text = result.Message;
			if (result.Limit) onLimit();
			input.SelectAll();
			input.Focus();
		});
		// Enter acts as a click only while submit is enabled, so pressing it repeatedly during a
		// pending request sends nothing extra.
		input.KeyDown += (s, e) => { if (e.Key == Key.Return && submit is { IsEnabled: true }) submit.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); };
		// Back restores the email stage exactly: it clears the stored challenge and email, sets
		// the limit back to 100, restores the label and the submit text, and shows the sign-in
		// buttons again.
		var back = AboutButton(L.T("Назад"), false, () =>
		{
			challenge = "";
			email = "";
			form.Children.Remove(label);
			input.Text = "";
			input.CharacterCasing = CharacterCasing.Normal;
			input.MaxLength = 100;
			submit!.Content = L.T("Отправить код");
			message.Text = "";
			label.Text = L.T("Электронная почта");
			form.Children.Insert(0, label);
			signInButtons.Visibility = Visibility.Visible;
		});
		buttons.Children.Add(submit);
		buttons.Children.Add(back);
		form.Children.Add(label);
		form.Children.Add(input);
		form.Children.Add(message);
		form.Children.Add(buttons);
	}

	/// <summary>
	/// Builds the promo code editor into the given panel. It returns the collapsed saved-code line
	/// that LoadAboutProfile later fills and shows.
	/// </summary>
	private TextBlock AccountPromo(StackPanel panel)
	{
		panel.Children.Add(new TextBlock
		{
			Text = L.T("Промокод"),
			Foreground = Theme.Text,
			FontWeight = FontWeights.SemiBold,
			FontSize = 12.5,
			Margin = new Thickness(0, 0, 0, 7),
		});
		// Input is forced to upper case and capped at 24 characters.
		var input = new TextBox
		{
			MaxLength = 24,
			Height = 34,
			CharacterCasing = CharacterCasing.Upper,
			Template = RoundedInputTemplate,
			Padding = new Thickness(8, 0, 8, 0),
			Background = Theme.Card,
			Foreground = Theme.Text,
			BorderBrush = Theme.Line,
			CaretBrush = Theme.Text,
			VerticalContentAlignment = VerticalAlignment.Center,
			Margin = new Thickness(0, 0, 7, 0),
		};
		AutomationProperties.SetName(input, L.T("Промокод"));
		var summary = AboutText("", new Thickness(0, 0, 0, 5));
		var feedback = AboutText("", new Thickness(0, 0, 0, 5));
		summary.Visibility = feedback.Visibility = Visibility.Collapsed;
		var actions = new Grid { Margin = new Thickness(0, 0, 0, 6) };
		actions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		actions.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		actions.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		Button bot = AboutButton(L.T("Ввести код в Telegram"), false, () => Account.OpenBot("promo"));
		bot.HorizontalAlignment = HorizontalAlignment.Left;
		bot.Visibility = Visibility.Collapsed;

		// Checks the code locally through ApplyIntroductoryPromo. Each recognised failure gets its
		// own message, and BadSignature and CheckUnavailable share one. Activated clears the
		// stored promo through ClearPromo and changes no feedback text.
		void applyPromo()
		{
			Author.PromoResult result = Account.ApplyIntroductoryPromo(input.Text, out _);
			if (result == Author.PromoResult.Activated) Account.ClearPromo();
			switch (result)
			{
				case Author.PromoResult.Invalid:
					feedback.Text = L.T("Неверный код");
					ShowAccountPromoFeedback(true);
					break;
				case Author.PromoResult.Expired:
					feedback.Text = L.T("Срок действия истёк");
					ShowAccountPromoFeedback(true);
					break;
				case Author.PromoResult.AlreadyUsed:
					feedback.Text = L.T("Этот код уже был использован");
					ShowAccountPromoFeedback(true);
					break;
				case Author.PromoResult.WrongPlan:
					feedback.Text = L.T("Код не подходит для этого тарифа");
					ShowAccountPromoFeedback(true);
					break;
				case Author.PromoResult.BadSignature:
				case Author.PromoResult.CheckUnavailable:
					feedback.Text = L.T("Промокод можно будет проверить до покупки");
					ShowAccountPromoFeedback(true);
					break;
				case Author.PromoResult.Forever:
					feedback.Text = L.T("Pro навсегда — промокод не нужен");
					ShowAccountPromoFeedback(true);
					break;
			}
			// The input's visibility is decided by whether the feedback line ended up visible.
			ShowAccountPromoInput(feedback.Visibility != Visibility.Visible);
		}

		input.KeyDown += (s, e) =>
		{
			if (e.Key != Key.Return) return;
			// Marking the key as handled stops Enter from going on to any other handler after the
			// promo is applied.
			e.Handled = true;
			applyPromo();
		};
		actions.Children.Add(input);
		var apply = AboutButton(L.T("Применить"), false, applyPromo);
		apply.Margin = new Thickness(0, 0, 6, 0);
		Grid.SetColumn(apply, 1);
		actions.Children.Add(apply);
		// Clear removes the stored promo, empties the box, and shows the input again with a
		// neutral confirmation.
		var clear = AboutButton(L.T("Убрать"), false, () =>
		{
			Account.ClearPromo();
			input.Text = "";
			feedback.Text = L.T("Промокод убран");
			ShowAccountPromoFeedback(false);
			ShowAccountPromoInput(true);
		});
		clear.Margin = new Thickness(0);
		clear.Background = Brushes.Transparent;
		Grid.SetColumn(clear, 2);
		actions.Children.Add(clear);
		panel.Children.Add(actions);
		panel.Children.Add(summary);
		panel.Children.Add(feedback);
		panel.Children.Add(bot);
		panel.Children.Add(AboutText(L.T("Скидка появится на сайте при входе в этот аккаунт."), new Thickness(0)));
		return summary;
	}

	/// <summary>
	/// Builds a TextBox template with a rounded border of radius 8. The border's background, border
	/// brush and padding are template-bound to the TextBox's own values.
	/// </summary>
	private static ControlTemplate CreateRoundedInputTemplate()
	{
		var frame = new FrameworkElementFactory(typeof(Border), "Frame");
		frame.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
		frame.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
		frame.SetValue(Border.BorderThicknessProperty, new Thickness(1));
		frame.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
		frame.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
		// WPF's TextBox looks for a template part named PART_ContentHost to host its editable
		// text, so this name cannot change.
		var content = new FrameworkElementFactory(typeof(ScrollViewer), "PART_ContentHost");
		content.SetValue(UIElement.FocusableProperty, false);
		content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
		frame.AppendChild(content);
		var template = new ControlTemplate(typeof(TextBox)) { VisualTree = frame };
		// While keyboard focus is inside the box, the trigger changes the Frame border to the
		// accent brush in place of the bound border brush.
		var trigger = new Trigger { Property = UIElement.IsKeyboardFocusWithinProperty, Value = true };
		trigger.Setters.Add(new Setter(Border.BorderBrushProperty, Theme.Key, "Frame"));
		template.Triggers.Add(trigger);
		return template;
	}

	/// <summary>First one or two user-perceived characters, matching the reference
	/// initials logic while tolerating an unusual single-character name.</summary>
	private static string ProfileInitials(string name)
	{
		// Leading and trailing whitespace and leading '@' characters are removed, and counting is
		// done in text elements, so surrogate pairs and combining marks are never split. For
		// example, "@anna" gives "AN", and an empty or all-whitespace name gives "AC".
		var display = new System.Globalization.StringInfo(name.Trim().TrimStart('@'));
		return display.LengthInTextElements == 0 ? "AC" : display.SubstringByTextElements(0, Math.Min(2, display.LengthInTextElements)).ToUpperInvariant();
	}

	/// <summary>One server value without trusting a missing or non-string JSON field.</summary>
	private static string ProfileValue(System.Text.Json.JsonElement? data, string key) =>
		data is { ValueKind: System.Text.Json.JsonValueKind.Object } value && value.TryGetProperty(key, out var field) && field.ValueKind == System.Text.Json.JsonValueKind.String
			? field.GetString()!
			: "";

	/// <summary>Refreshes the saved profile, never inventing a photo: if it has
	/// no picture (or the request fails) the existing name and initials stay in place.</summary>
	private static async Task LoadAboutProfile(TextBlock name, TextBlock initials, Image photo, TextBlock promo, TextBlock invite, Button? devicesButton, TextBlock? deviceNotice)
	{
		// The name is read before the state check, and nothing is applied unless the name control
		// is still loaded and state is "ok".
		var profile = await Account.AboutProfileAsync();
		string shown = ProfileValue(profile, "name");
		if (!name.IsLoaded || ProfileValue(profile, "state") != "ok") return;
		// Device usage is applied even when the profile has no name, because the empty-name return
		// comes after it.
		UpdateDeviceUsage(profile!.Value, devicesButton, deviceNotice);
		if (shown.Length == 0) return;
		name.Text = shown;
		initials.Text = ProfileInitials(shown);
		string code = ProfileValue(profile, "promo");
		promo.Text = code.Length == 0 ? "" : L.T("Сохранённый код: ") + code;
		promo.Visibility = code.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
		// The invite text is replaced only when refDays is an integer greater than 0; a value of
		// 0, a negative number or a non-number keeps the default.
		if (profile!.Value.TryGetProperty("refDays", out var refDays) && refDays.ValueKind == System.Text.Json.JsonValueKind.Number && refDays.TryGetInt32(out int days) && days > 0)
			invite.Text = string.Format(L.T("После первой покупки друга вы оба получите по {0} дн. Pro."), days);

		var image = new System.Windows.Media.Imaging.BitmapImage();
		try
		{
			image.BeginInit();
			// Decoding at a width of 128 pixels limits memory use, while the 54-pixel circle still
			// has enough detail.
			image.DecodePixelWidth = 128;
			byte[]? avatar;
			if (profile!.Value.TryGetProperty("avatar", out var hasAvatar) && hasAvatar.ValueKind == System.Text.Json.JsonValueKind.True)
			{
				// Avatar bytes are fetched only when the profile's avatar field is JSON true; a
				// false value or no value falls back to the picture URL.
				avatar = await Account.AboutAvatarAsync();
				if (!photo.IsLoaded || avatar is null) return;
				using var stream = new MemoryStream(avatar);
				image.StreamSource = stream;
				// With OnLoad caching, the bitmap is fully decoded during EndInit, which is what
				// allows the memory stream to be disposed when this block ends.
				image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
				image.EndInit();
			}
			else
			{
				string picture = ProfileValue(profile, "picture");
				// A relative picture is resolved against the account site's base address. The URL
				// is accepted only if it uses https and is either an /ava/ path on the account
				// site's own host or a host ending in one of the two listed suffixes; anything
				// else clears the photo.
				if (picture.Length == 0 || !Uri.TryCreate(new Uri("https://account-site.example"), picture, out var uri) || uri.Scheme != Uri.UriSchemeHttps ||
					(uri.Host != new Uri("https://account-site.example").Host || !uri.AbsolutePath.StartsWith("/ava/", StringComparison.Ordinal)) &&
					(!uri.Host.EndsWith(".googleusercontent.com", StringComparison.OrdinalIgnoreCase) && !uri.Host.EndsWith(".userapi.com", StringComparison.OrdinalIgnoreCase)))
				{
					photo.Source = null;
					photo.Visibility = Visibility.Collapsed;
					return;
				}
				image.UriSource = uri;
				// An asynchronous image may finish after the page or settings window has been
				// replaced. Only reveal the control while this is still the displayed source.
				image.DownloadCompleted += (s, e) => { if (ReferenceEquals(photo.Source, image)) photo.Visibility = Visibility.Visible; };
				image.DownloadFailed += (s, e) => { if (ReferenceEquals(photo.Source, image)) photo.Visibility = Visibility.Collapsed; };
				image.EndInit();
			}
			photo.Source = image;
			// A remote image that is still downloading stays hidden, and the DownloadCompleted
			// handler reveals it later.
			photo.Visibility = image.IsDownloading ? Visibility.Collapsed : Visibility.Visible;
		}
		catch
		{
			// Any exception while loading the image leaves only the initials visible.
			photo.Visibility = Visibility.Collapsed;
		}
	}

	/// <summary>
	/// Updates the device button's label and the full-slots notice only when devices.connected is a
	/// non-negative integer and devices.limit is a positive integer; otherwise both are left
	/// unchanged.
	/// </summary>
	private static void UpdateDeviceUsage(System.Text.Json.JsonElement profile, Button? button, TextBlock? notice)
	{
		if (!profile.TryGetProperty("devices", out var devices) || devices.ValueKind != System.Text.Json.JsonValueKind.Object ||
			!devices.TryGetProperty("connected", out var used) || used.ValueKind != System.Text.Json.JsonValueKind.Number || !used.TryGetInt32(out int connected) || connected < 0 ||
			!devices.TryGetProperty("limit", out var limitValue) || limitValue.ValueKind != System.Text.Json.JsonValueKind.Number || !limitValue.TryGetInt32(out int limit) || limit <= 0)
			return;
		// This expects the button's content to be a DockPanel whose second child is the label; any
		// other layout throws on the cast.
		var content = (DockPanel)button!.Content;
		var label = (TextBlock)content.Children[1];
		// For example, with connected 2 and limit 3 the label reads the devices text followed by "
		// · 2 из 3".
		label.Text = L.T("Мои ПК") + " · " + string.Format(L.T("{0} из {1}"), connected, limit);
		AutomationProperties.SetName(button, label.Text);
		// The notice appears once connected reaches or exceeds the limit, for example 3 of 3 or 4
		// of 3.
		notice!.Visibility = connected >= limit ? Visibility.Visible : Visibility.Collapsed;
	}
}
