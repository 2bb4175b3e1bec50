// Stand-in for the game's difficulty select menu and menu navigation (YARG.Menu.DifficultySelect,
// YARG.Menu.Navigation): a plain stand-in with a Modifiers card, the game's own modifier toggles
// and a back item. See README.md.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using YARG.Core.Game;
using YARG.Localization;
using YARG.Menu.Navigation;
using YARG.Player;

namespace YARG.Menu.Navigation
{
    public abstract class NavigatableBehaviour : MonoBehaviour
    {
        /// <summary>
        /// What the item shows.
        /// </summary>
        public abstract string Text { get; }

        public abstract void Click();
    }

    public sealed class NavigationGroup : MonoBehaviour
    {
        private readonly List<NavigatableBehaviour> _navigatables = new();

        public IReadOnlyList<NavigatableBehaviour> Navigatables => _navigatables;
        public NavigatableBehaviour SelectedBehaviour { get; private set; }

        public void AddNavigatable(NavigatableBehaviour navigatable) => _navigatables.Add(navigatable);

        public void RemoveNavigatable(NavigatableBehaviour navigatable)
        {
            _navigatables.Remove(navigatable);
            if (SelectedBehaviour == navigatable)
            {
                SelectedBehaviour = null;
            }
        }

        public void ClearNavigatables()
        {
            _navigatables.Clear();
            SelectedBehaviour = null;
        }

        public void SelectFirst() => SelectedBehaviour = _navigatables.FirstOrDefault();
    }
}

namespace YARG.Menu.DifficultySelect
{
    /// <summary>
    /// A card with a header and a body; a click runs its action.
    /// </summary>
    public sealed class DifficultyItem : NavigatableBehaviour
    {
        private TextMeshProUGUI _header;
        private TextMeshProUGUI _body;
        private Action _onClick;

        public override string Text => string.IsNullOrEmpty(_body.text) ? _header.text : $"{_header.text}: {_body.text}";

        public void Initialize(string header, string body, Action onClick)
        {
            _header = new TextMeshProUGUI { text = header };
            _body = new TextMeshProUGUI { text = body };
            _onClick = onClick;
        }

        public override void Click() => _onClick?.Invoke();
    }

    /// <summary>
    /// A modifier toggle; a click flips it and calls the callback with the new state.
    /// </summary>
    public sealed class ModifierItem : NavigatableBehaviour
    {
        private string _name;
        private Action<bool> _onChange;

        public bool Active { get; set; }

        public override string Text => $"[{(Active ? "x" : " ")}] {_name}";

        public void Initialize(string name, bool active, Action<bool> onChange)
        {
            _name = name;
            Active = active;
            _onChange = onChange;
        }

        public override void Click()
        {
            Active = !Active;
            _onChange?.Invoke(Active);
        }
    }

    /// <summary>
    /// The menu a player picks difficulty and modifiers in. Its items are the children of its
    /// container (the menu's first child) and the navigatables of its NavigationGroup.
    /// </summary>
    public sealed class DifficultySelectMenu : MonoBehaviour
    {
        private static readonly Modifier[] HostModifiers = { Modifier.AllStrums, Modifier.AllHopos, Modifier.NoKicks };

        private Transform _container;
        private NavigationGroup _navGroup;
        private ModifierItem _modifierItemPrefab;
        private DifficultyItem _difficultyItemPrefab;
        private int _playerIndex = 0;

        private YargProfile Profile => PlayerContainer.Players[_playerIndex].Profile;

        private void Awake()
        {
            _container = new GameObject("Container").transform;
            _container.SetParent(transform);
            _navGroup = gameObject.AddComponent<NavigationGroup>();
            _modifierItemPrefab = new GameObject("ModifierItem").AddComponent<ModifierItem>();
            _difficultyItemPrefab = new GameObject("DifficultyItem").AddComponent<DifficultyItem>();
        }

        /// <summary>
        /// The main page: a Modifiers card listing the active modifiers (or None), and Ready.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CreateMainMenu()
        {
            Clear();
            var active = HostModifiers.Where(m => Profile.CurrentModifiers.HasFlag(m)).Select(Localize.ToLocalizedName).ToList();
            AddCard(Localize.Key("Menu.DifficultySelect", "Modifiers"),
                active.Count > 0 ? string.Join("\n", active) : Localize.ToLocalizedName(Modifier.None),
                CreateModifierMenu);
            AddCard(Localize.Key("Menu.DifficultySelect", "Ready"), string.Empty, null);
            _navGroup.SelectFirst();
        }

        /// <summary>
        /// The Modifiers page: a toggle for each of the game's modifiers, then Back.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CreateModifierMenu()
        {
            Clear();
            foreach (var modifier in HostModifiers)
            {
                var item = Instantiate(_modifierItemPrefab, _container);
                item.Initialize(Localize.ToLocalizedName(modifier), Profile.CurrentModifiers.HasFlag(modifier),
                    on => Profile.CurrentModifiers = on ? Profile.CurrentModifiers | modifier : Profile.CurrentModifiers & ~modifier);
                _navGroup.AddNavigatable(item);
            }
            AddCard(Localize.Key("Menu.Common", "Back"), string.Empty, CreateMainMenu);
            _navGroup.SelectFirst();
        }

        private void AddCard(string header, string body, Action onClick)
        {
            var card = Instantiate(_difficultyItemPrefab, _container);
            card.Initialize(header, body, onClick);
            _navGroup.AddNavigatable(card);
        }

        private void Clear()
        {
            while (_container.childCount > 0)
            {
                Destroy(_container.GetChild(0).gameObject);
            }
            _navGroup.ClearNavigatables();
        }
    }
}
