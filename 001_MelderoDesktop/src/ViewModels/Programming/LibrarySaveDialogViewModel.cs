/*
 * Edits the name, description, category and tags of one sequence file and saves it to a library
 * service. Every save command copies the edited fields back onto the file's sequence, may rename
 * it, then calls the service. The service's outcome sets Mode, and Mode drives the header, alert
 * and flag properties the dialog binds to. A successful save can lock the saved entry, raises
 * Saved and closes the dialog. A collision, lock or version downgrade instead switches Mode and
 * offers follow-up commands: save under the suggested name, replace, rename, or force.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Meldero.Build;
using Meldero.Desktop.Library;
using Meldero.Desktop.Localisation;
using Meldero.Engine.Leibniz.Ir;

namespace Meldero.Desktop.ViewModels.Programming;

/// <summary>
/// View-model for the Save to Library dialog.
/// Writes a single CatenaSequenceFile to the library (LibrarySaveMode -> service outcome -> alert + actions).
/// </summary>
[ReactorObfuscationAttribute(Exclude = true)]
public sealed partial class LibrarySaveDialogViewModel : LibraryDialogViewModelBase
{
    private readonly ILibraryService _library;
    private readonly CatenaSequenceFile _file;
	
	public event EventHandler<string>? Saved;

	/// <summary>
	/// Changing Mode raises change notifications for every property listed here, so the dialog's
	/// header, alert and flags all refresh from one assignment.
	/// </summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(IsBase))]
	[NotifyPropertyChangedFor(nameof(IsCollision))]
	[NotifyPropertyChangedFor(nameof(IsLocked))]
	[NotifyPropertyChangedFor(nameof(IsOlder))]
	[NotifyPropertyChangedFor(nameof(HasAlert))]
	[NotifyPropertyChangedFor(nameof(IsWarnAlert))]
	[NotifyPropertyChangedFor(nameof(IsSoftAlert))]
	[NotifyPropertyChangedFor(nameof(HeaderTitle))]
	[NotifyPropertyChangedFor(nameof(HeaderSubtitle))]
	[NotifyPropertyChangedFor(nameof(IsHeaderWarn))]
	[NotifyPropertyChangedFor(nameof(IsHeaderLock))]
	[NotifyPropertyChangedFor(nameof(IsHeaderWarnTile))]
	[NotifyPropertyChangedFor(nameof(IsHeaderSave))]
	[NotifyPropertyChangedFor(nameof(AlertText))]
	[NotifyPropertyChangedFor(nameof(NameTaken))]
	[NotifyPropertyChangedFor(nameof(SaveAsLabel))]
	private LibrarySaveMode _mode;

	/// <summary>
	/// Changing Name refreshes AlertText, which quotes the name, and re-checks whether SaveCommand
	/// can run.
	/// </summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(AlertText))]
	[NotifyCanExecuteChangedFor(nameof(SaveCommand))]
	private string _name;

	[ObservableProperty] private string _description;
	[ObservableProperty] private string _selectedCategory;
	[ObservableProperty] private bool _protect;

	[ObservableProperty] private string _newTagText = string.Empty;

	/// <summary>
	/// Set only from a name-collision result; SaveAsLabel and SaveAsSuggestedAsync fall back to
	/// Name while it is null.
	/// </summary>
	private string? _suggestedName;

	public bool IsBase       => Mode == LibrarySaveMode.Base;
	public bool IsCollision  => Mode == LibrarySaveMode.Collision;
	public bool IsLocked     => Mode == LibrarySaveMode.Locked;
	public bool IsOlder      => Mode == LibrarySaveMode.Older;

	public bool IsHeaderWarn     => Mode == LibrarySaveMode.Collision;
	public bool IsHeaderLock     => Mode == LibrarySaveMode.Locked;
	public bool IsHeaderWarnTile => Mode is LibrarySaveMode.Collision or LibrarySaveMode.Locked;
	public bool IsHeaderSave     => Mode is LibrarySaveMode.Base or LibrarySaveMode.Older;

	public string HeaderTitle => Mode switch
	{
		LibrarySaveMode.Collision => StringTranslate.Tr("Name already taken"),
		LibrarySaveMode.Locked    => StringTranslate.Tr("This sequence is locked"),
		LibrarySaveMode.Older     => StringTranslate.Tr("Saving an older version"),
		_                         => StringTranslate.Tr("Save to Library"),
	};

	public string HeaderSubtitle => Mode switch
	{
		LibrarySaveMode.Collision => StringTranslate.Tr("Choose how to resolve it"),
		LibrarySaveMode.Locked    => StringTranslate.Tr("Overwrite is refused by default"),
		LibrarySaveMode.Older     => StringTranslate.Tr("Heads up before you replace"),
		_                         => StringTranslate.Tr("Captured from your current sequence"),
	};

	public bool HasAlert     => Mode != LibrarySaveMode.Base;
	public bool IsWarnAlert  => Mode is LibrarySaveMode.Collision or LibrarySaveMode.Locked;
	public bool IsSoftAlert  => Mode == LibrarySaveMode.Older;

	public string AlertText => Mode switch
	{
		LibrarySaveMode.Collision => StringTranslate.Tr("A different sequence is already named “{0}”. Saving under this name would shadow it when called. Rename yours, or replace the existing one.", Name),
		LibrarySaveMode.Locked    => StringTranslate.Tr("“{0}” is locked. It won't be overwritten unless you explicitly force it. Forcing replaces the protected copy — this can't be undone.", Name),
		LibrarySaveMode.Older     => StringTranslate.Tr("You're about to replace {0} with {1}, which is older. The newer version will be lost.", StoredVersionLabel, IncomingVersionLabel),
		_                         => string.Empty,
	};

	public bool NameTaken => Mode == LibrarySaveMode.Collision;

	/// <summary>
	/// Fallback phrases used by the downgrade alert until ResolveDowngradeVersions finds real
	/// version numbers.
	/// </summary>
	private string _storedVersionLabel   = StringTranslate.Tr("the saved version");
	private string _incomingVersionLabel = StringTranslate.Tr("this version");
	public string StoredVersionLabel   => _storedVersionLabel;
	public string IncomingVersionLabel => _incomingVersionLabel;

	public string SaveAsLabel => StringTranslate.Tr("Save as “{0}”", _suggestedName ?? Name);

	public string Author { get; }
	public ObservableCollection<SaveCategoryOption> Categories { get; }
	public ObservableCollection<SaveTagOption> Tags { get; }

	public LibrarySaveDialogViewModel(ILibraryService library, CatenaSequenceFile file)
	{
		_library = library ?? throw new ArgumentNullException(nameof(library));
		_file    = file    ?? throw new ArgumentNullException(nameof(file));
		// The file must carry a sequence; the save path dereferences it with the null-forgiving
		// operator on that basis.
		var seq  = _file.Sequence ?? throw new ArgumentException("file has no sequence", nameof(file));
		// Missing metadata is created here and attached to the sequence, so later reads and writes
		// can use it without null checks.
		var md   = seq.Metadata ??= new SequenceMetadata();

		_name = seq.Name ?? string.Empty;
		_description = md.Description ?? string.Empty;
		_selectedCategory = NormaliseCategory(md.Category);

		Categories = new ObservableCollection<SaveCategoryOption>
		{
			new("Finance",     "finance"),
			new("Geometry",    "geometry"),
			new("Statistics",  "stats"),
			new("Conversion",  "convert"),
			new("Engineering", "eng"),
		};

		Tags = new ObservableCollection<SaveTagOption>();
		// Tags are de-duplicated case-insensitively and blank ones are dropped; for example,
		// "Math" then "math" keeps only "Math", and it starts selected.
		var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		foreach (var t in md.Tags ?? [])
		{
			if (!string.IsNullOrWhiteSpace(t) && seen.Add(t))
				Tags.Add(new SaveTagOption(t, selected: true));
		}

		StampCategorySelection();
		Author = BuildAuthorDisplay(md.Author);
	}

	[RelayCommand]
	public void SelectCategory(string? hueClass)
	{
		// An empty argument clears the category, and StampCategorySelection then deselects every
		// option.
		SelectedCategory = string.IsNullOrEmpty(hueClass) ? null : hueClass;
		StampCategorySelection();
	}

	[RelayCommand]
	public void ToggleTag(string tag)
	{
		var found = Tags.FirstOrDefault(t =>
			string.Equals(t.Tag, tag, StringComparison.OrdinalIgnoreCase));
		// A tag not in the list is ignored.
		if (found is not null) found.Selected = !found.Selected;
	}

	[RelayCommand]
	public void AddTag()
	{
		var add = NewTagText?.Trim();
		if (string.IsNullOrEmpty(add)) return;
		// A tag that matches an existing one ignoring case is not added again, but the input box
		// is still cleared.
		if (!Tags.Any(t => string.Equals(t.Tag, add, StringComparison.OrdinalIgnoreCase)))
			Tags.Add(new SaveTagOption(add, selected: true));
		NewTagText = string.Empty;
	}

	/// <summary>
	/// Only SaveCommand is guarded; a blank or whitespace-only name disables it.
	/// </summary>
	private bool CanSave() => !string.IsNullOrWhiteSpace(Name);

	[RelayCommand(CanExecute = nameof(CanSave))]
	public Task SaveAsync() => RunSaveAsync(SaveOptions.Default, renameTo: null);

	[RelayCommand]
	public Task SaveAsSuggestedAsync()
		=> RunSaveAsync(SaveOptions.Default, renameTo: _suggestedName ?? Name);

	[RelayCommand]
	public Task ReplaceExistingAsync()
		=> RunSaveAsync(new SaveOptions { OverwriteNameCollision = true }, renameTo: null);

	/// <summary>
	/// Returns to the plain form and hides the alert, so the user can edit Name and save again.
	/// </summary>
	[RelayCommand]
	public void Rename() => Mode = LibrarySaveMode.Base;

	[RelayCommand]
	public Task ForceAsync()
		=> RunSaveAsync(new SaveOptions { Force = true }, renameTo: null);

	private async Task RunSaveAsync(SaveOptions options, string? renameTo)
	{
		// Edited fields are written onto the sequence first, so every command saves the dialog's
		// current state.
		WriteFieldsToBuffer();

		// WriteFieldsToBuffer has already run, so the new name is set on both the property and the
		// sequence.
		if (!string.IsNullOrWhiteSpace(renameTo))
		{
			Name = renameTo;
			_file.Sequence!.Name = renameTo;
		}

		// ConfigureAwait(true) resumes on the captured context, so the Mode and property changes
		// below run there.
		var result = await _library.SaveToLibraryAsync(_file, options, CancellationToken.None).ConfigureAwait(true);

		switch (result.Outcome)
		{
			case SaveOutcomeKind.Ok:
				// The lock is applied only after a successful save that returned an id.
				if (Protect && result.Id is not null)
					_library.SetLocked(result.Id, true);
				Saved?.Invoke(this, result.Id ?? string.Empty);
				RequestClose();
				break;
			case SaveOutcomeKind.NameCollision:
				_suggestedName = result.SuggestedName;
				Mode = LibrarySaveMode.Collision;
				// If Mode was already Collision, the Mode setter raises nothing, so the label that
				// reads the new suggestion is refreshed here.
				OnPropertyChanged(nameof(SaveAsLabel));
				break;
			case SaveOutcomeKind.Protected:
				Mode = LibrarySaveMode.Locked;
				break;
			case SaveOutcomeKind.VersionDowngrade:
				ResolveDowngradeVersions(result.Id);
				Mode = LibrarySaveMode.Older;
				break;
		}
	}

	private void WriteFieldsToBuffer()
	{
		var seq = _file.Sequence!;
		seq.Name = Name?.Trim() ?? string.Empty;
		var md = seq.Metadata ??= new SequenceMetadata();
		// A blank description is stored as null and any other description is trimmed; with no
		// selected tags, Tags becomes null instead of an empty list.
		md.Description = string.IsNullOrWhiteSpace(Description) ? null : Description.Trim();
		// The selected hue class is turned back into its label; an unrecognised or null class
		// stores no category.
		md.Category    = CategoryLabelFor(SelectedCategory);
		var tags = Tags.Where(t => t.Selected).Select(t => t.Tag).ToList();
		md.Tags        = tags.Count > 0 ? tags : null;
	}

	private void ResolveDowngradeVersions(string? id)
	{
		_incomingVersionLabel = VersionLabel(_file.Sequence?.Metadata?.Version) ?? StringTranslate.Tr("this version");
		// The stored copy's version is found by ordinal id match in the service's list; if there
		// is no id or no match, the generic phrase is kept.
		var stored = id is null ? null : _library.List().FirstOrDefault(i => string.Equals(i.Id, id, StringComparison.Ordinal));
		_storedVersionLabel = VersionLabel(stored?.Version) ?? StringTranslate.Tr("the saved version");
		// The backing fields are not observable, so both labels are announced here by hand.
		OnPropertyChanged(nameof(StoredVersionLabel));
		OnPropertyChanged(nameof(IncomingVersionLabel));
	}

	private static string? VersionLabel(string? version)
	{
		if (string.IsNullOrWhiteSpace(version)) return null;
		version = version.Trim();
		// Trims the value and prefixes "v" unless it already starts with one: "1.2" gives "v1.2",
		// " v3 " gives "v3", and blank gives null.
		return version.StartsWith('v') ? version : "v" + version;
	}

	private void StampCategorySelection()
	{
		foreach (var c in Categories)
			c.Selected = string.Equals(c.HueClass, SelectedCategory, StringComparison.OrdinalIgnoreCase);
	}

	private static string? NormaliseCategory(string? category)
	{
		if (string.IsNullOrWhiteSpace(category)) return null;
		return LibraryCategoryHue.ClassFor(category);
	}

    /// <summary>
    /// These pairs match the Categories list built in the constructor; a category added there also
    /// needs a case here, or it is saved as null.
    /// </summary>
    private static string? CategoryLabelFor(string? hueClass) => hueClass switch
    {
        "finance"   => "Finance",
        "geometry"  => "Geometry",
        "stats"     => "Statistics",
        "convert"   => "Conversion",
        "eng"       => "Engineering",
        _           => null,
    };

	private static string BuildAuthorDisplay(SequenceAuthor? author)
	{
		if (author is null) return StringTranslate.Tr("You");
		var parts = new List<string>();
		if (!string.IsNullOrWhiteSpace(author.Name))  parts.Add(author.Name);
		if (!string.IsNullOrWhiteSpace(author.Email)) parts.Add(author.Email);
		if (!string.IsNullOrWhiteSpace(author.Org))   parts.Add(author.Org);
		// The non-blank parts are joined with " · "; for example, a name "N" and org "O" with no
		// email give "N · O". Without a usable part, the text falls back to the translated "You".
		return parts.Count > 0 ? string.Join(" · ", parts) : StringTranslate.Tr("You");
	}
}
