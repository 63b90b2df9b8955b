using Aquifer.BelvoLio.Studio;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Aquifer.Flow.UI
{
    /// <summary>
    /// Setup the Body Animations UI animation timeline shelf menu
    /// </summary>
    public class BodyTrackShelfMenu : MonoBehaviour, IBodyTrackMenu
    {
        /// <summary>
        /// Shelf menu with one category row per filter tag, or a single row when no filters are
        /// set.
        /// </summary>
        CharacterTracksController characterTracksController;
        [SerializeField] RectTransform contentMenu;
        [SerializeField] RectTransform CategoryButtonTransform;
        [SerializeField] GameObject menuItemPrefab;
        [SerializeField] GameObject categoryMenuPrefab;
        [SerializeField] GameObject categoryButtonPrefab;

        //Lists to hold the menu items and their game objects
        //First list of menuItems corresponds to animation category, second list corresponds to specific animation
        List<List<AnimationData>> animationDataCategories = new List<List<AnimationData>>();
        /// <summary>
        /// Indexed [category][item], in step with animationDataCategories; highlight lookups depend
        /// on that pairing.
        /// </summary>
        List<List<GameObject>> menuItems = new List<List<GameObject>>();
        List<GameObject> CategoryMenus = new List<GameObject>();
        List<GameObject> CategoryButtons = new List<GameObject>();

        /// <summary>
        /// x is the category index, y the item index within it.
        /// </summary>
        Vector2 currentMenuIndex;

        private BodyTrack _bodyTrack;


        void Awake()
        {
            //Create the categories at the beginning of the timeline when the timeline is loaded
            AquiferTimelineController.OnTimelineLoaded += CategorizeAnimations;
            // Make sure there are not active body menus in the Shelf UI when quitting flow
            AquiferTimelineController.OnFlowQuit += RemoveBodyMenus;
        }

        private void OnDestroy()
        {
            AquiferTimelineController.OnTimelineLoaded -= CategorizeAnimations;
            AquiferTimelineController.OnFlowQuit -= RemoveBodyMenus;
        }

        public void Initialize(BodyTrack track)
        {
            _bodyTrack = track;
            characterTracksController = track.characterTracksController;

            track.OnTrackObjectCreated.AddListener(SetTrackObjectToDefaultAnim);
            track.OnTrackObjectSelected.AddListener(TrackObjectSelected);
        }

        #region MenuWork

        /// <summary>
        /// Break the list of Body animations into their respective categories based on their AnimationTags
        /// </summary>
        protected void CategorizeAnimations()
        {
            // Rebuilt on each timeline load; the previous menus and their lists are cleared first.
            RemoveBodyMenus();
            List<AnimationData> animationList = characterTracksController.TrackCharacter.AnimData;
            List<int> filters = FlowUIManager.Instance.FilterConfig.BodyAnimationFilterTags;
            animationDataCategories.Clear();

            if (filters == null || filters.Count == 0)
            {
                animationDataCategories.Add(animationList);
            }
            else
            {
                foreach (int tagID in filters)
                {
                    List<AnimationData> animDataWithTag = new List<AnimationData>();
                    // An animation with several filter tags appears in each matching category.
                    // Tags with no animations add no category.
                    animDataWithTag = animationList.FindAll(x => x.Tags.Contains(tagID));
                    if (animDataWithTag.Count > 0)
                        animationDataCategories.Add(animDataWithTag);
                }
            }

            CreateCategoryMenus();
        }

        /// <summary>
        /// Create the category labels and place the animations into their respective categories in the menu
        /// </summary>
        protected void CreateCategoryMenus()
        {
            contentMenu.offsetMin = new Vector2(contentMenu.offsetMin.x, 0);
            // Each category row is given 420 units of height, so three categories give 1260.
            contentMenu.offsetMax = new Vector2(contentMenu.offsetMax.x, animationDataCategories.Count * 420);
            contentMenu.anchoredPosition = new Vector2(contentMenu.anchoredPosition.x, 0);

            List<int> filters = FlowUIManager.Instance.FilterConfig.BodyAnimationFilterTags;

            if (filters == null || filters.Count == 0)
            {
                GameObject category = Instantiate(categoryMenuPrefab, contentMenu);
                GameObject categoryButton = Instantiate(categoryButtonPrefab, CategoryButtonTransform);

                CategoryMenus.Add(category);
                CategoryButtons.Add(categoryButton);

                GameObject newMenu = category.GetComponentInChildren<HorizontalLayoutGroup>().gameObject;
                // With no filters there is one unnamed category at index 0, and its buttons get no
                // listeners.
                createMenuItems(animationDataCategories[0], newMenu.transform as RectTransform, 0);
            }
            else
            {
                int categoryIndex = 0;
                foreach (int tagID in filters)
                {
                    if (!characterTracksController.TrackCharacter.AnimData.Exists(x => x.Tags.Contains(tagID)))
                        continue;
                    GameObject category = Instantiate(categoryMenuPrefab, contentMenu);
                    GameObject categoryButton = Instantiate(categoryButtonPrefab, CategoryButtonTransform);

                    string categoryName = EnumeratedStringManager.Instance.GetNameForTagIndex("AnimationTags", tagID);
                    categoryButton.GetComponentInChildren<Text>().text = categoryName;
                    category.GetComponentInChildren<Text>().text = categoryName;

                    CategoryMenus.Add(category);
                    CategoryButtons.Add(categoryButton);

                    // A copy of the category index, so each button's lambda keeps its own category.
                    int closureIndex = categoryIndex;
                    categoryButton.GetComponent<Button>().onClick.AddListener(() => SpotlightCategory(closureIndex));
                    category.GetComponentInChildren<Button>(true).onClick.AddListener(() => ShowAllCategories());

                    GameObject newMenu = category.GetComponentInChildren<HorizontalLayoutGroup>().gameObject;
                    // The category index counts only tags that added a category, matching the
                    // positions in animationDataCategories and SpotlightCategory.
                    createMenuItems(animationDataCategories[categoryIndex], newMenu.transform as RectTransform, categoryIndex);
                    categoryIndex++;
                }
            }
        }

        /// <summary>
        /// Create a horizontal scrollable list of animations for each AnimationTag category
        /// </summary>
        /// <param name="animData"></param>
        /// <param name="menu"></param>
        /// <param name="menuIndex"></param>
        protected void createMenuItems(List<AnimationData> animData, RectTransform menu, int menuIndex)
        {
            menu.offsetMin = new Vector2(0, menu.offsetMin.y);
            // Each item is given 250 units of width, so 8 animations give 2000.
            menu.offsetMax = new Vector2(animData.Count * 250, menu.offsetMax.y);

            if (menu.childCount > 0)
            {
                for (int i = 0; i < menu.childCount; i++)
                {
                    // Destroy is deferred to the end of the frame, so childCount stays constant
                    // during this loop.
                    GameObject.Destroy(menu.GetChild(i).gameObject);
                }
            }

            List<GameObject> menuList = new List<GameObject>();
            for (int i = 0; i < animData.Count; i++)
            {
                // A copy of the loop variable, so each item's click reports its own index.
                int closureIndex = i;
                GameObject item = Instantiate(menuItemPrefab, menu);
                item.GetComponent<Button>().onClick.AddListener(() => MenuItemClicked(new Vector2(menuIndex, closureIndex)));
                item.GetComponentInChildren<Text>().text = animData[i].animationName;
                menuList.Add(item);
            }
            // Appended in creation order, so menuItems lines up with animationDataCategories only
            // when the categories are built in that same order.
            menuItems.Add(menuList);
        }

        /// <summary>
        /// On MenuItemClicked change the body track object data to that menuItem and highlight the menu item
        /// </summary>
        /// <param name="index"></param>
        public void MenuItemClicked(Vector2 index)
        {
            UnHighlightAll();
            HighlightMenuItem(index, Color.white);
            // The previous item is greyed after the new one is whitened; when the same item is
            // clicked twice, it ends up grey.
            _bodyTrack.SetCurrentAnimData(animationDataCategories[(int)index.x][(int)index.y]);
            HighlightMenuItem(currentMenuIndex, Color.grey);
            currentMenuIndex = index;
        }

        /// <summary>
        /// Highlight the particular animation
        /// </summary>
        /// <param name="index"></param>
        /// <param name="color"></param>
        private void HighlightMenuItem(Vector2 index, Color color)
        {
            ColorBlock btnColor = menuItems[(int)index.x][(int)index.y].GetComponent<Button>().colors;
            btnColor.normalColor = color;
            menuItems[(int)index.x][(int)index.y].GetComponent<Button>().colors = btnColor;
        }

        /// <summary>
        /// Highlight specific animation
        /// </summary>
        /// <param name="animationData"></param>
        /// <param name="color"></param>
        private void HighlightMenuItem(AnimationData animationData, Color color)
        {
            Vector2 index = Vector2.zero;
            for (int i = 0; i < animationDataCategories.Count; i++)
            {
                // The last category holding the animation wins. If no category holds it, the index
                // falls back to (0,0).
                if (animationDataCategories[i].Contains(animationData))
                {
                    index = new Vector2(i, animationDataCategories[i].IndexOf(animationData));
                }
            }
            ColorBlock btnColor = menuItems[(int)index.x][(int)index.y].GetComponent<Button>().colors;
            btnColor.normalColor = color;
            menuItems[(int)index.x][(int)index.y].GetComponent<Button>().colors = btnColor;
        }

        /// <summary>
        /// Unhighlight all menu items
        /// </summary>
        private void UnHighlightAll()
        {
            for (int i = 0; i < animationDataCategories.Count; i++)
            {
                for (int j = 0; j < animationDataCategories[i].Count; j++)
                {
                    ColorBlock btnColor = menuItems[i][j].GetComponent<Button>().colors;
                    btnColor.normalColor = Color.gray;
                    menuItems[i][j].GetComponent<Button>().colors = btnColor;
                }
            }
        }

        /// <summary>
        /// Switch which body menu is active in the shelf menu and close the other ones
        /// </summary>
        /// <param name="isOn"></param>
        protected void SwitchBodyMenus(bool isOn)
        {
            for (int i = 0; i < CategoryMenus.Count; i++)
            {
                CategoryMenus[i].SetActive(isOn);
            }

            for (int i = 0; i < CategoryButtons.Count; i++)
            {
                CategoryButtons[i].SetActive(isOn);
            }

            //Close the other body menus in the UI shelf
            if (isOn)
            { 
                // Only one character's body menus are shown at a time, so every other shelf menu
                // is switched off.
                BodyTrackShelfMenu[] animShelfMenus = FindObjectsOfType<BodyTrackShelfMenu>();
                for (int i = 0; i < animShelfMenus.Length; i++)
                {
                    if (animShelfMenus[i] != this)
                    {
                        // Passing false means the recursive call does not search again, which ends
                        // the recursion.
                        animShelfMenus[i].SwitchBodyMenus(!isOn);
                    }
                }
            }
        }

        /// <summary>
        /// Remove the body menus from the shelf UI
        /// </summary>
        public void RemoveBodyMenus()
        {
            Debug.Log("remove menus");
            if (contentMenu.childCount > 0)
            {
                for (int i = 0; i < contentMenu.childCount; i++)
                {
                    GameObject.Destroy(contentMenu.GetChild(i).gameObject);
                }
            }

            for (int i = 0; i < CategoryMenus.Count; i++)
            {
                Destroy(CategoryMenus[i]);
            }

            for (int i = 0; i < CategoryButtons.Count; i++)
            {
                Destroy(CategoryButtons[i]);
            }

            CategoryMenus.Clear();
            CategoryButtons.Clear();
            menuItems.Clear();
            currentMenuIndex = Vector2.zero;
        }

        /// <summary>
        /// Hide the body menus except for the one that is selected in the UI shelf
        /// </summary>
        /// <param name="index"></param>
        public void SpotlightCategory(int index)
        {
            contentMenu.anchoredPosition = new Vector2(contentMenu.anchoredPosition.x, 0);
            for (int i = 0; i < CategoryMenus.Count; i++)
            {
                if (i == index)
                {
                    CategoryMenus[i].SetActive(true);
                    Debug.Log(CategoryMenus[i].GetComponentInChildren<Button>(true).name);
                    // The spotlighted category also shows its back button, which calls
                    // ShowAllCategories.
                    CategoryMenus[i].GetComponentInChildren<Button>(true).gameObject.SetActive(true);
                }
                else
                {
                    CategoryMenus[i].SetActive(false);
                }
            }
        }

        /// <summary>
        /// Show all the animation menus in the shelf UI 
        /// </summary>
        public void ShowAllCategories()
        {
            for (int i = 0; i < CategoryMenus.Count; i++)
            {
                CategoryMenus[i].SetActive(true);
                // The back button is hidden while all categories are visible.
                CategoryMenus[i].GetComponentInChildren<Button>(true).gameObject.SetActive(false);
            }
        }

        #endregion

        #region TimelineAndTrackEditStuff

        //When a Track Object is created, change it's by default to the first animation
        private void SetTrackObjectToDefaultAnim()
        {
            StartCoroutine(SetToDefault());
        }

        private IEnumerator SetToDefault()
        {
            // Waits a frame so the new track object is selected before the default is applied
            // through the click handler.
            yield return new WaitForEndOfFrame();
            // The first item of the first category acts as the default, as if the user had clicked
            // it.
            menuItems.ElementAt(0).ElementAt(0).GetComponent<Button>().onClick.Invoke();
            UnHighlightAll();
            HighlightMenuItem(_bodyTrack.GetCurrentAnimData(), Color.white);
        }

        //When a track object is selected open up the body menu and highlight the track's animation data
        private void TrackObjectSelected()
        {
            SwitchBodyMenus(true);
            UnHighlightAll();
            HighlightMenuItem(_bodyTrack.GetCurrentAnimData(), Color.white);
        }

        #endregion
    }
}
