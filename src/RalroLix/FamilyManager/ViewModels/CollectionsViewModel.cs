/*
 * Keeps a bindable list of collections mirrored from the repository and reports selection,
 * creation and deletion outward through callback properties. RefreshCollections rebuilds the list.
 * The delete command removes an item from the repository and from the list, and it clears the
 * selection when the deleted item was the selected one.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Input;
using App.FamilyAnalysis;
using RalroLix.FamilyManager.Models;

namespace RalroLix.FamilyManager.ViewModels;

public class CollectionsViewModel : ViewModelBase
{
    private readonly FamilyRepository _repository;

    public ObservableCollection<CollectionItem> Collections { get; } = new ObservableCollection<CollectionItem>();

    private CollectionItem? _selectedCollection;
    public CollectionItem? SelectedCollection
    {
        get => _selectedCollection;
        set
        {
            // The callback fires only when SetField reports a change, so assigning the same item
            // again does not notify twice.
            if (SetField(ref _selectedCollection, value))
            {
                OnCollectionSelected?.Invoke(_selectedCollection);
            }
        }
    }

    public ICommand CreateCollectionCommand { get; }
    public ICommand DeleteCollectionCommand { get; }

    public Action<CollectionItem?>? OnCollectionSelected { get; set; }
    public Action? OnCreateRequested { get; set; }

    public CollectionsViewModel(FamilyRepository repository)
    {
        _repository = repository;

        CreateCollectionCommand = new RelayCommand(_ => OnCreateRequested?.Invoke());

        DeleteCollectionCommand = new RelayCommand(param =>
        {
            // When the deleted item was selected, it is deselected afterwards, which sends null
            // through OnCollectionSelected.
            if (param is CollectionItem col)
            {
                _repository.DeleteCollection(col.Id);
                Collections.Remove(col);
                if (SelectedCollection == col)
                {
                    SelectedCollection = null;
                }
            }
        });
    }

    public void RefreshCollections()
    {
        // The list is cleared and refilled rather than merged, so it always matches the
        // repository; SelectedCollection is left as it is.
        Collections.Clear();
        var list = _repository.GetCollections();
        foreach (var c in list)
        {
            Collections.Add(c);
        }
    }
}
