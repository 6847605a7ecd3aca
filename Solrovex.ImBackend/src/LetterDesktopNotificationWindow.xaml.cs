/*
 * Shows one desktop toast for an incoming letter at the bottom-right of the screen.
 * ShowNotification creates the window only when an application dispatcher exists and no toast is
 * already open, and keeps it in a static field. CloseNotification closes that window and clears
 * the field. The constructor chooses the text: a shortened letter summary with the emoticon
 * removed, when configuration allows it and something is left, otherwise a randomly picked canned
 * line. A mouse press on the toast stops audio, closes it, selects the sender's account and brings
 * the application back to normal visibility.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Solrovex.PeerDocuments;
using Solrovex.Kernel;
using Solrovex.Crypto;
using Solrovex.Controls;
using Solrovex.ApplicationBackend;

namespace Solrovex.ImBackend
{
public partial class LetterDesktopNotificationWindow: AppViewWindow, IFloatingWindow
{
  //
  // Constructors and destructors.
  //

  protected LetterDesktopNotificationWindow()
  {
    InitializeComponent();
  }

  protected LetterDesktopNotificationWindow(ApplicationModel applicationModel, Tally initiatorTally,
    Account initiatorAccount, Letter letter)
    : base(applicationModel)
  {
    // InitiatorAccount must be present because the mouse handler later reads its InstanceLocator.
    ValidationUtils.ObjectHasContent(initiatorTally, "initiatorTally");
    ValidationUtils.ObjectHasContent(initiatorAccount, "initiatorAccount");
    ValidationUtils.ObjectHasContent(letter, "letter");

    InitiatorTally = initiatorTally;
    InitiatorAccount = initiatorAccount;
    Letter = letter;

    RemoteEntityName = initiatorTally.EntityName;

    // The emoticon symbol is stripped first, so a summary made only of that symbol counts as empty
    // and falls through to a canned line.
    string messageSummary = (TextUtils.HasContent(Letter.EmoticonSymbol) ? TextUtils.Replace(Letter.MessageSummary, Letter.EmoticonSymbol, "") : Letter.MessageSummary);
    if (ApplicationModel.Configuration.ShowLetterMessageSummaryInDesktopNotification && TextUtils.HasContent(messageSummary))
      Message = TextUtils.GetBeginning(messageSummary, MessageSummarySizeMax, true, MessageSummaryLineCountMax, " ......");
      else
    {
      // The bounds are 0 and the array length, and the result indexes FunnyTexts directly, so this
      // call's range has to stay inside the array.
      int index = EntropyPool.GetInt(0, FunnyTexts.Length, true);
      Message = FunnyTexts[index];
    }

    InitializeComponent();
  }

  //
  // Public properties.
  //

  public string RemoteEntityName
  {
    get
    {
      return _RemoteEntityName;
    }

    protected set
    {
      _RemoteEntityName = value;
      OnPropertyChanged("RemoteEntityName");
    }
  }

  public string Message
  {
    get
    {
      return _Message;
    }

    protected set
    {
      _Message = value;
      OnPropertyChanged("Message");
    }
  }

  //
  // Event handling.
  //

  private void ViewWindow_Loaded(object sender, RoutedEventArgs e)
  {
    // MarginAroundWindow (10) is used for both offsets from the screen corner.
    ControlsUtils.RepositionBottomRightToScreen(this, MarginAroundWindow, MarginAroundWindow);
  }

  private void ViewWindow_PreviewMouseDown(object sender, MouseButtonEventArgs e)
  {
    // Closing here also clears the static Instance, so the next letter can open a new toast.
    AudioNotificationManager.Stop(true);
    CloseNotification();

    // The account switch is skipped when no storehouse model is loaded; the toast is still closed
    // and the application still restored.
    if (StorehouseModel != null)
      StorehouseModel.SetAccountModel(InitiatorAccount.InstanceLocator, false);

    ControlsUtils.SetApplicationVisibility(ApplicationVisibilities.Normal);
  }

  //
  // Public class methods.
  //

  public static void ShowNotification(ApplicationModel applicationModel, Tally initiatorTally, Account initiatorAccount, Letter letter)
  {
    // Without an application dispatcher there is no UI to show on, so the call does nothing.
    if (ControlsUtils.GetAppDispatcher() == null)
      return;

    // Only one toast exists at a time: while one is open, further letters neither replace it nor
    // queue behind it.
    if (Instance != null)
      return;

    LetterDesktopNotificationWindow.Instance = new LetterDesktopNotificationWindow(applicationModel, initiatorTally, initiatorAccount, letter);
    Instance.Show();
  }

  public static void CloseNotification()
  {
    if (ControlsUtils.GetAppDispatcher() == null)
      return;

    if (LetterDesktopNotificationWindow.Instance != null)
      LetterDesktopNotificationWindow.Instance.Close();

    // The field is cleared even when nothing was open, so a second call does nothing.
    LetterDesktopNotificationWindow.Instance = null;
  }

  //
  // Private class constants.
  //

  private const int MarginAroundWindow = 10;
  /// <summary>
  /// Limits for the shown summary: 100 characters and 2 lines, with " ......" given as the
  /// truncation marker.
  /// </summary>
  private const int MessageSummarySizeMax = 100;
  private const int MessageSummaryLineCountMax = 2;

  //
  // Private class data.

  private static LetterDesktopNotificationWindow Instance;

  //
  // Private context data.
  //

  private Tally InitiatorTally;
  private Account InitiatorAccount;
  private Letter Letter;

  private string _RemoteEntityName;
  private string _Message;

  //
  // Private class data.
  //

  private static readonly string[] FunnyTexts = new string[] {
    "Hellooo?!... Hellooo?!... Anybody there?... Anybody there?... Echooo... Echooo...",
    "Ayyy, caraaamba! Some people just won't let you sleep!",
    "It seems that only smoke signs can draw your attention on important matters. So here you go!",
    "Holy shmoly! Important things are going down and you are the last one to find out!",
    "Seriously? This is what things have come to? You can't just answer normal letters? You have to be summoned?",
    "In the name of Jupiter, the planets have aligned. Check the letter for the treasure map!",
    "Is that your boss looking for you, by any chance?",
    "Holmes, I think your powers of observation are failing you! You didn't see this letter coming, did you?",
    "Come Watson, come! The game is afoot. Quickly man, read the telegram from our client!",
    "Sacrebleu! Hastings, I have been a fool! The letter was in front of me all this time!",
    "From the mysterious depths of the blue abyss, a letter in a bottle has been washed ashore, at your feet.",
    "Finally, the aliens have arrived and you're the first they've contacted.",
    "There may be cookies waiting for you on the other side. Touch this to be transported there!",
    "You seem to be an important person. People that matter are looking for you!",
    "People who don't know how busy you are, are pestering you! It's your chance to lecture them about bad timing!",
    "Push the red button! Come one, push it! You know to want to!"
    };
}
}
