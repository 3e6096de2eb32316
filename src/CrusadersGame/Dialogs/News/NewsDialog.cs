/*
 * Builds a fixed-size news panel with a heading, a close button, a bordered image area showing a
 * masked web picture, a text area for the title, date and body, and a row of selector boxes with
 * one box per news entry. Show sorts the news definitions by timestamp, shows the newest entry,
 * records it as seen, rebuilds the selector row and opens the dialog. Clicking a box runs
 * NewsItemClicked, which finds the matching entry by list position and moves the highlight. This
 * only works because newsOptions and newsDefs share indexes, so Show must run before any box is
 * clicked.
 */
using System;
using System.Collections.Generic;
using CrusadersGame.Defs;
using CrusadersGame.User;
using Engine.Display;
using Engine.Dialogs;
using UnityEngine;

namespace CrusadersGame.Dialogs.News
{
    public class NewsDialog : Dialog
    {
        private Drawable background = new Drawable("UIPhone_TitledBackground");
        private Drawable title;
        private DrawableButton closeButton = new DrawableButton("UIPhone_CloseButton", string.Empty);

        private Drawable textBG = new Drawable("UIPhone_HeroBench_HeroBackground");
        private Drawable imageBG = new Drawable("UIPhone_HeroBench_HeroBackground");
        private Drawable imageMask = new Drawable("UIPhone_HeroBench_HeroBackground");

        private Drawable titleText = new Drawable();
        private Drawable dateText = new Drawable();
        private Drawable contentsText = new Drawable();

        private UserData userData;
        private List<NewsDef> newsDefs;
        private List<Drawable> newsOptions = new List<Drawable>();

        private DrawableWebGraphic newsImage = new DrawableWebGraphic(string.Empty);

        public NewsDialog(Drawable parentClip) : base(parentClip)
        {
            DialogWidth = 620;
            DialogHeight = 580;
            background.NineRect = new Rect(0.49f, 0.79f, 0.5f, 0.8f);
            background.Width = DialogWidth;
            background.Height = DialogHeight;

            // The image frame is 550x212 with a 3 px border, so imageBG becomes 556x218 and the
            // mask becomes 544x206, which keeps the picture inside the frame.
            int w = 550;
            int h = 212;
            int borderSize = 3;

            imageBG.NineRect = Drawable.DefaultNineRect;
            imageBG.Width = w + (borderSize * 2);
            imageBG.Height = h + (borderSize * 2);

            imageMask.NineRect = Drawable.DefaultNineRect;
            imageMask.Width = w - (borderSize * 2);
            imageMask.Height = h - (borderSize * 2);

            textBG.NineRect = new Rect(0.25f, 0.5f, 0.52f, 0.3f);
            textBG.Width = imageBG.Width;
            textBG.Height = 230;

            // The mask and the web image must use the same layer number, 7, so that the picture is
            // clipped to the mask's area.
            imageMask.SetAsMask(7);
            newsImage.Masked = true;
            newsImage.MaskLayer = 7;

            // Centred in the 620 px dialog, imageBG.X is (620-556)/2 = 32, so the mask and the
            // picture start at (38, 76), twice the border in from the frame.
            imageBG.X = (DialogWidth - imageBG.Width) / 2;
            imageBG.Y = 70;
            imageMask.X = imageBG.X + (borderSize * 2);
            imageMask.Y = imageBG.Y + (borderSize * 2);
            newsImage.X = imageMask.X;
            newsImage.Y = imageMask.Y;

            addChild(background);

            addChild(imageMask);
            addChild(imageBG);
            addChild(textBG);

            title = new Drawable();
            title.Tint = Color.yellow;
            title.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("quick_button_news_tooltip"), "Grobold36", "left", 1.0f);
            addChild(title);
            closeButton.MinimumClickRegionSize = 80;
            addChild(closeButton);
            closeButton.OnClick = CloseClicked;

            ClickBackgroundToClose = true;

            addChild(newsImage);
            addChild(titleText);
            addChild(dateText);
            addChild(contentsText);

            textBG.X = imageBG.X;
            // With imageBG at Y 70 and 218 px tall, the text box starts at Y 333. The 45 px gap
            // leaves room for the selector row that Show places 3 px below the image frame.
            textBG.Y = imageBG.Y + imageBG.Height + 45;

            // The placeholder texts give TextHeight a value, so the date and body can be stacked
            // below the title. These positions are set only here, and ShowNews replaces the text
            // without moving it.
            titleText.SetText("Title Here", "Grobold22", "left", 1.0f);
            titleText.Tint = Color.yellow;
            titleText.X = textBG.X + borderSize;
            titleText.Y = textBG.Y + 3;

            dateText.SetText("Date Here", "Verdana14", "left", 1.0f);
            dateText.Tint = Color.gray;
            dateText.X = textBG.X + borderSize;
            dateText.Y = titleText.Y + titleText.TextHeight;

            contentsText.SetText("Blah blah blah!", "Verdana14", "left", 1.0f);
            contentsText.X = textBG.X + borderSize;
            contentsText.Y = dateText.Y + dateText.TextHeight;
            // Body text wraps at 556 - 6 = 550 px, the frame width minus a border on each side.
            contentsText.TextAreaWidth = imageBG.Width - (borderSize*2);
        }

        private void CloseClicked()
        {
            Hide(false);
        }

        public void Show(UserData userData)
        {
            this.userData = userData;
            newsDefs = CrusadersGameDataSet.Instance.NewsDefines;
            // Sorting ascending by Timestamp puts the newest entry last, which is the one shown
            // here and stored as last seen.
            newsDefs.Sort((a, b) => a.Timestamp.CompareTo(b.Timestamp));
            if (newsDefs.Count > 0)
            {
                ShowNews(newsDefs[newsDefs.Count - 1]);
                userData.SetLastNewsSeen(newsDefs[newsDefs.Count - 1].ID, null);
            }

            int optionY = (int)(imageBG.Y + imageBG.Height + 3);
            int spacing = 46;
            // Centres the row of boxes at 46 px steps. For example, 4 entries give (620 - 184) / 2
            // = 218, so boxes sit at X 218, 264, 310 and 356.
            int startX = (DialogWidth - (newsDefs.Count*spacing))/2;

            // Every earlier box is taken off the display first, so a shorter news list leaves no
            // stale boxes. The Drawables stay in newsOptions and are reused.
            for (int i = 0; i < newsOptions.Count; i++)
            {
                removeChild(newsOptions[i]);
            }

            for (int i = 0; i < newsDefs.Count; i++)
            {
                Drawable news;
                if (newsOptions.Count > i)
                {
                    news = newsOptions[i];
                }
                else
                {
                    news = new Drawable("UIPhone_Missions_EquipmentBox");
                    newsOptions.Add(news);
                    // The click handler is attached only when a box is created, so reused boxes
                    // never get a second handler.
                    news.Events.MouseDown += NewsItemClicked;
                }

                news.X = startX + (i*spacing);
                news.Y = optionY;
                addChild(news);
            }

            if (newsDefs.Count > 0)
            {
                // Selecting the newest box runs ShowNews for it again and sets the highlight
                // frames.
                NewsItemClicked(newsOptions[newsDefs.Count - 1]);
            }

            Layout();
            ShowDialog(null);
        }

        private void NewsItemClicked(Drawable e)
        {
            // The clicked box's position in newsOptions is its index into the sorted newsDefs.
            // Only the first newsDefs.Count boxes are on display after Show.
            int index = newsOptions.IndexOf(e);

            ShowNews(newsDefs[index]);

            // Deselect all news options
            for (int i = 0; i < newsOptions.Count; i++)
            {
                // Frame 0 is the unselected look and frame 1 the selected one. Every pooled box is
                // reset, including boxes that are not on display.
                newsOptions[i].gotoAndStop(0);
            }

            // Select clicked news option
            e.gotoAndStop(1);
        }

        public void ShowNews(NewsDef def)
        {
            // show the news for this definition
            newsImage.LoadFromURL(def.PictureURL);
            titleText.SetText(def.Title, "Grobold22", "left", 1.0f);
            dateText.SetText(def.StartDate, "Verdana16", "left", 1.0f);
            contentsText.SetText(def.Content, "Verdana14", "left", 1.0f);
        }

        public void Layout()
        {
            // Uses the larger of Width and TextWidth, so the heading is centred across the 620 px
            // background whichever size is bigger.
            title.X = (background.Width - Math.Max(title.Width, title.TextWidth)) / 2.0f;
            title.Y = 10;
            closeButton.X = background.Width - closeButton.Width - 15;
            closeButton.Y = 12;
        }
    }
}
