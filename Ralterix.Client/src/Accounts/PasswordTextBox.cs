/*
 * Marks a TextBox as a sensitive password field for input methods and accessibility tools, and
 * gives it an automation peer that hides the typed text while still allowing it to be set.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Controls;
using Avalonia.Input.TextInput;

namespace Ralterix.Client.Accounts;

internal sealed class PasswordTextBox : TextBox
{
	public PasswordTextBox()
	{
		AutomationProperties.SetClassNameOverride(this, "PasswordBox");
		TextInputOptions.SetContentType(this, TextInputContentType.Password);
		TextInputOptions.SetIsSensitive(this, true);
	}

	// Drawn with the TextBox's own theme; a subclass has no template of its own.
	protected override Type StyleKeyOverride => typeof(TextBox);

	protected override AutomationPeer OnCreateAutomationPeer()
	{
		return new PasswordTextBoxAutomationPeer(this);
	}

	private sealed class PasswordTextBoxAutomationPeer : TextBoxAutomationPeer, IValueProvider
	{
		public PasswordTextBoxAutomationPeer(TextBox owner) : base(owner)
		{
		}

		/// <summary>
		/// Always reports an empty value, so screen readers never read the password.
		/// </summary>
		string IValueProvider.Value => string.Empty;

		bool IValueProvider.IsReadOnly => false;

		void IValueProvider.SetValue(string value)
		{
			// A null value is passed on as an empty string.
			SetValue(value ?? string.Empty);
		}

		protected override void OwnerPropertyChanged(object sender, AvaloniaPropertyChangedEventArgs e)
		{
			// Text changes are not passed to the base peer, so no value-change notification
			// reveals the content.
			if (e.Property == TextBox.TextProperty)
			{
				return;
			}

			base.OwnerPropertyChanged(sender, e);
		}
	}
}
