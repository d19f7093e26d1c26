// Stand-in for Acr.UserDialogs: loading text, text prompts and date prompts are put in front of
// the person at the device, who answers them (see stubs/Device); nothing is answered here.
using System;
using System.Threading.Tasks;
using StandIns;

namespace Acr.UserDialogs
{
    public enum InputType { Default, Password }

    public class PromptConfig
    {
        public string Title { get; set; }
        public string Message { get; set; }
        public string Text { get; set; }
        public string OkText { get; set; } = "OK";
        public string CancelText { get; set; } = "Cancel";
        public bool IsCancellable { get; set; } = true;
        public InputType InputType { get; set; }
    }

    public class PromptResult
    {
        public PromptResult(bool ok, string text) { Ok = ok; Text = text; }
        public bool Ok { get; }
        public string Text { get; }
    }

    public class DatePromptConfig
    {
        public string Title { get; set; }
        public DateTime? MinimumDate { get; set; }
    }

    public class DatePromptResult
    {
        public DatePromptResult(bool ok, DateTime selectedDate) { Ok = ok; SelectedDate = selectedDate; }
        public bool Ok { get; }
        public DateTime SelectedDate { get; }
    }

    /// <summary>A prompt waiting for the person: answered with text, or cancelled.</summary>
    public class OpenPrompt
    {
        public PromptConfig Config;
        public DatePromptConfig DateConfig;
        internal Action<bool, string> Complete;

        public bool IsDate => DateConfig != null;

        /// <summary>Answers the prompt; a date prompt takes yyyy-MM-dd, not before its minimum.</summary>
        public void Answer(bool ok, string text) => Complete(ok, text);
    }

    public interface IUserDialogs
    {
        void ShowLoading(string title = null);
        void HideLoading();
        Task<PromptResult> PromptAsync(PromptConfig config);
        Task<DatePromptResult> DatePromptAsync(DatePromptConfig config);
    }

    public class UserDialogs : IUserDialogs
    {
        public static IUserDialogs Instance { get; } = new UserDialogs();

        public static UserDialogs Current => (UserDialogs)Instance;

        /// <summary>The loading text on screen, or null.</summary>
        public string Loading { get; private set; }

        /// <summary>The prompt on screen, or null.</summary>
        public OpenPrompt Prompt { get; private set; }

        /// <summary>
        /// Init ignores the activity here, whereas on Android the library needs Init to be called
        /// before it can show its dialogs.
        /// </summary>
        public static void Init(object activity) { }

        public void ShowLoading(string title = null)
        {
            Loading = title ?? "Loading";
            Phone.RaiseChanged();
        }

        public void HideLoading()
        {
            Loading = null;
            Phone.RaiseChanged();
        }

        public Task<PromptResult> PromptAsync(PromptConfig config)
        {
            var tcs = new TaskCompletionSource<PromptResult>();
            var prompt = new OpenPrompt { Config = config };
            prompt.Complete = (ok, text) =>
            {
                Prompt = null;
                tcs.TrySetResult(new PromptResult(ok, ok ? text : config.Text));
            };
            Show(prompt);
            return tcs.Task;
        }

        public Task<DatePromptResult> DatePromptAsync(DatePromptConfig config)
        {
            var tcs = new TaskCompletionSource<DatePromptResult>();
            var prompt = new OpenPrompt { DateConfig = config };
            prompt.Complete = (ok, text) =>
            {
                var date = DateTime.Today;
                // An unreadable date, or one before MinimumDate, is ignored and the prompt stays
                // open; the library's picker offers only valid dates.
                if (ok && !DateTime.TryParse(text, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out date))
                    return;
                if (ok && config.MinimumDate.HasValue && date < config.MinimumDate.Value)
                    return;
                Prompt = null;
                tcs.TrySetResult(new DatePromptResult(ok, date));
            };
            Show(prompt);
            return tcs.Task;
        }

        void Show(OpenPrompt prompt)
        {
            Prompt = prompt;
            Phone.RaiseChanged();
        }
    }
}
