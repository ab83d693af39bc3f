/*
 * Builds the result browser: a folder bar that sets the directory the shared ResultManager reads
 * results from, and a paged grid of result thumbnails below it. ResultBrowserDiv stacks the two
 * sub-divs. Each sub-div subscribes to the manager's PropertyChanged and rebuilds its content when
 * the path, the loading state or the result list changes. The folder bar moves through
 * ResultPathHistory using PreviousDirectoryClickNum as a step count back from the newest entry.
 * The thumbnail list shows 25 results per page, in as many columns as the current width allows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using Pseudorandom.Common;
using Pseudorandom.Common.ResultManagement;
using Pseudorandom.Common.SnapshotManagement;
using Pseudorandom.Common.WorkflowManagement;
using Pseudorandom.UI.Util;

namespace Pseudorandom.UI.ResultUI
{
    internal class ResultBrowserDiv : Util.Div
    {
        readonly ResultManager _resultManager;
        readonly WorkflowManager _workflowManager;
        readonly SnapshotManager _spatialPackageManager;

        public ResultBrowserDiv()
        {
            divTitle = "Result";
            _resultManager = ServiceLocatorProvider.ServiceLocator.GetResultManager();
            _workflowManager = ServiceLocatorProvider.ServiceLocator.GetWorkflowManager();
            _spatialPackageManager = ServiceLocatorProvider.ServiceLocator.GetSnapshotManager();
            _resultManager.PropertyChanged += OnPseudorandomModelPropertyChanged;
            Content = WrapLayout(MainLayout());
            DataContext = _resultManager;
        }

        /// <summary>
        /// The container reacts to no property changes, because each sub-div subscribes to the
        /// manager itself.
        /// </summary>
        internal override void OnPseudorandomModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
        }
        /// <summary>
        /// The folder bar keeps its natural height, and the thumbnail list takes the remaining
        /// space.
        /// </summary>
        internal override Panel MainLayout()
        {
            return new StackLayout()
            {
                Orientation = Orientation.Vertical,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Items = {
                    new StackLayoutItem(new ResultBrowserPanelSubDiv(), expand: false),
                    new StackLayoutItem(new ResultImageListSubDiv(), expand: true)
                }

            };
        }
    }

    internal class ResultBrowserPanelSubDiv : ManagedSubDiv
    {
        ResultManager _resultManager;
        Button parentDirectoryButton = new Button();
        Button previousDirectoryButton = new Button();
        Button nextDirectoryButton = new Button();
        Button browseButton = new Button();

        readonly Icon walkLeftIcon = Util.ImageUtil.LoadAndResizeIcon(ImageResources.WalkLeft, 16, 16);
        readonly Icon walkLeftGreyIcon = Util.ImageUtil.LoadAndResizeIcon(ImageResources.WalkLeftGrey, 16, 16);
        readonly Icon walkRightIcon = Util.ImageUtil.LoadAndResizeIcon(ImageResources.WalkRight, 16, 16);
        readonly Icon walkRightGreyIcon = Util.ImageUtil.LoadAndResizeIcon(ImageResources.WalkRightGrey, 16, 16);

        bool _isLoadingResults;
        public ResultBrowserPanelSubDiv()
        {
            divTitle = "Result Folder";
            _resultManager = ServiceLocatorProvider.ServiceLocator.GetResultManager();
            _resultManager.PropertyChanged += OnPseudorandomModelPropertyChanged;
            parentDirectoryButton = new Button
            {
                Image = ImageUtil.LoadAndResizeIcon(ImageResources.WalkForward, 16, 16),
                ImagePosition = ButtonImagePosition.Overlay,
                Height = 20
            };
            // The back and forward buttons start disabled with grey icons. UpdateButtonStates
            // turns them on once the path history allows a step.
            previousDirectoryButton = new Button
            {
                Image = ImageUtil.LoadAndResizeIcon(ImageResources.WalkLeftGrey, 16, 16),
                ImagePosition = ButtonImagePosition.Overlay,
                Height = 20,
                Enabled = false
            };
            nextDirectoryButton = new Button
            {
                Image = ImageUtil.LoadAndResizeIcon(ImageResources.WalkRightGrey, 16, 16),
                ImagePosition = ButtonImagePosition.Overlay,
                Height = 20,
                Enabled = false
            };
            browseButton = new Button();

            // Handlers are attached once to these button instances. MainLayout places the same
            // instances in every rebuilt layout, so rebuilding keeps them wired.
            browseButton.Click += OnBrowseButtonClick;
            parentDirectoryButton.Click += OnParentDirectoryButtonClick;
            previousDirectoryButton.Click += OnPreviousDirectoryButtonClick;
            nextDirectoryButton.Click += OnNextDirectoryButtonClick;

            Content = MainLayout();
            DataContext = _resultManager;
        }
        /// <summary>
        /// A ResultPath change rebuilds the layout, which creates a fresh path text box bound to
        /// the manager.
        /// </summary>
        internal override void OnPseudorandomModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            DataContext = _resultManager;
            if(e.PropertyName == nameof(_resultManager.ResultPath))
            {
                Content = WrapLayout(MainLayout());
            }
            if (e.PropertyName == nameof(_resultManager.IsLoadingResults))
            {
                // _isLoadingResults mirrors the manager's loading state. UpdateButtonStates reads
                // the field as "loading", so it disables buttons while results load.
                _isLoadingResults = _resultManager.IsLoadingResults;
                UpdateButtonStates();
                Content = WrapLayout(MainLayout());
            }
        }

        /// <summary>
        /// The path box is bound one way, so it shows ResultPath, but typing in it does not change
        /// the manager. The three navigation buttons share the row width equally.
        /// </summary>
        internal override Panel MainLayout()
        {
            TextBox pathTextBox = new TextBox();
            var savePathLayout = ControlUtil.SavePathLayout(pathTextBox, browseButton);
            pathTextBox.TextBinding.Bind(_resultManager, r => r.ResultPath, DualBindingMode.OneWay);

            TableRow previousNextParentLayout = new TableRow() { ScaleHeight = true };
            previousNextParentLayout.Cells.Add(new TableCell(previousDirectoryButton, true));
            previousNextParentLayout.Cells.Add(new TableCell(nextDirectoryButton, true));
            previousNextParentLayout.Cells.Add(new TableCell(parentDirectoryButton, true));

            return new StackLayout()
            {
                Orientation = Orientation.Vertical,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Items = {
                    new StackLayoutItem(savePathLayout, expand: true, alignment: HorizontalAlignment.Stretch),
                    new StackLayoutItem(previousNextParentLayout, expand: false, alignment: HorizontalAlignment.Stretch)
                }
            };
        }
        /// <summary>
        /// The folder dialog opens at the current ResultPath, and the choice is checked after
        /// conversion to a full path. On success, PreviousDirectoryClickNum is reset to 0, so
        /// UpdateButtonStates disables Next.
        /// </summary>
        void OnBrowseButtonClick(object sender, EventArgs e)
        {
            using (var dialog = new SelectFolderDialog())
            {
                dialog.Title = "Select Result Directory";
                dialog.Directory = _resultManager.ResultPath;
                if (dialog.ShowDialog(null) == DialogResult.Ok)
                {
                    String selectedPath = dialog.Directory;
                    if (Directory.Exists(Path.GetFullPath(selectedPath)))
                    {
                        _resultManager.ResultPath = selectedPath;
                        _resultManager.PreviousDirectoryClickNum = 0;
                        UpdateButtonStates();
                    }
                    else
                    {
                        MessageBox.Show("Invalid directory path selected.", MessageBoxType.Error);
                    }
                }
            }
        }
        /// <summary>
        /// Path.GetDirectoryName returns null for a root directory, so at a root nothing changes.
        /// For example, C:\renders\run1 moves to C:\renders, and the step count back is reset to 0.
        /// </summary>
        void OnParentDirectoryButtonClick(object sender, EventArgs e)
        {
            var parentPath = Path.GetDirectoryName(_resultManager.ResultPath);
            if (parentPath != null)
            {
                _resultManager.ResultPath = parentPath;
                _resultManager.PreviousDirectoryClickNum = 0;
                UpdateButtonStates();
            }
        }
        /// <summary>
        /// The shown entry is at ResultPathHistory[Count - PreviousDirectoryClickNum - 1]. With
        /// history [A, B, C] and a count of 0, C is shown. The first click moves the count to 1 and
        /// shows B, and the second moves it to 2 and shows A. A third click is ignored, because 2
        /// &lt; 3 - 1 is false.
        /// </summary>
        void OnPreviousDirectoryButtonClick(object sender, EventArgs e)
        {
            if (_resultManager.PreviousDirectoryClickNum < _resultManager.ResultPathHistory.Count - 1)
            {
                _resultManager.PreviousDirectoryClickNum += 1;
                var previousPath = _resultManager.ResultPathHistory[_resultManager.ResultPathHistory.Count - _resultManager.PreviousDirectoryClickNum - 1];
                _resultManager.ResultPath = previousPath;
            }
            UpdateButtonStates();
        }

        /// <summary>
        /// Undoes one back step. From count 2 in history [A, B, C], one click moves the count to 1
        /// and shows B, and a second moves it to 0 and shows C. At count 0 the click changes
        /// nothing.
        /// </summary>
        void OnNextDirectoryButtonClick(object sender, EventArgs e)
        {
            if (_resultManager.PreviousDirectoryClickNum > 0)
            {
                _resultManager.PreviousDirectoryClickNum -= 1;
                var nextPath = _resultManager.ResultPathHistory[_resultManager.ResultPathHistory.Count - _resultManager.PreviousDirectoryClickNum - 1];
                _resultManager.ResultPath = nextPath;
            }
            UpdateButtonStates();
        }

        /// <summary>
        /// Back is enabled only while an older entry exists, that is while
        /// PreviousDirectoryClickNum + 1 &lt; ResultPathHistory.Count. Forward is enabled only
        /// while that count is above 0. Each button's icon switches between the grey and coloured
        /// version to match its state. With 3 entries and a count of 2, 2 + 1 &gt;= 3 disables
        /// Back.
        /// </summary>
        void UpdateButtonStates()
        {
            if (_isLoadingResults)
            {
                parentDirectoryButton.Enabled = false;
            }
            else
            {
                parentDirectoryButton.Enabled = true;
            }
            if(_isLoadingResults | _resultManager.PreviousDirectoryClickNum + 1 >= _resultManager.ResultPathHistory.Count)
            {
                previousDirectoryButton.Enabled = false;
                previousDirectoryButton.Image = ImageUtil.LoadAndResizeIcon(ImageResources.WalkLeftGrey, 16, 16);
            }
            else
            {
                previousDirectoryButton.Enabled = true;
                previousDirectoryButton.Image = ImageUtil.LoadAndResizeIcon(ImageResources.WalkLeft, 16, 16);
            }
            if (_isLoadingResults || _resultManager.PreviousDirectoryClickNum == 0)
            {
                nextDirectoryButton.Enabled = false;
                nextDirectoryButton.Image = ImageUtil.LoadAndResizeIcon(ImageResources.WalkRightGrey, 16, 16);
            }
            else
            {
                nextDirectoryButton.Enabled = true;
                nextDirectoryButton.Image = ImageUtil.LoadAndResizeIcon(ImageResources.WalkRight, 16, 16);
            }
        }
    }
    internal class ResultImageListSubDiv : ManagedSubDiv
    {
        readonly ResultManager _resultManager;
        /// <summary>
        /// Pages are numbered from 1, and each page holds up to _imagesPerPage results.
        /// </summary>
        int _currentPage = 1;
        int _imagesPerPage = 25;
        Eto.Drawing.Size _currentSize;

        public ResultImageListSubDiv()
        {
            _resultManager = ServiceLocatorProvider.ServiceLocator.GetResultManager();
            _resultManager.PropertyChanged += OnPseudorandomModelPropertyChanged;
            thumbnailsize = thumbnailsizeSmall;
            _resultManager.RefreshFileRegistry();
            // The column count depends on the width, so the grid is rebuilt at each size change
            // with the new width. Before layout the width may be 0 or less, and
            // ScrollableThumbnailViewer then uses 200.
            SizeChanged += (sender, e) =>
            {
                _currentSize = this.Size;
                Content = MainLayout();
            };
            UpdateLayout();
            _currentSize = this.Size;
            Content = MainLayout();
            DataContext = _resultManager;
        }

        /// <summary>
        /// A new result list sends the view back to page 1, since the old page number may lie past
        /// the end of the new list.
        /// </summary>
        internal override void OnPseudorandomModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            DataContext = _resultManager;
            if (e.PropertyName == nameof(_resultManager.RenderResultsList))
            {
                _currentPage = 1;
                Content = MainLayout();
            }
        }

        /// <summary>
        /// These are requested sizes. ScrollableThumbnailViewer adjusts the actual thumbnail size
        /// so the columns fill the width.
        /// </summary>
        static int thumbnailsizeSmall = 50;
        static int thumbnailsizeLarge = 100;
        int thumbnailsize;
        /// <summary>
        /// Each call builds a new viewer, with new thumbnail controls, from the current page's
        /// results.
        /// </summary>
        internal override Panel MainLayout()
        {
            ScrollableThumbnailViewer scrollableThumbnailViewer = new ScrollableThumbnailViewer(GetPagedResults(), thumbnailsize, _currentSize.Width);
            return new StackLayout()
            {
                Spacing = 5,
                Orientation = Orientation.Vertical,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Items = {
                 new StackLayoutItem( scrollableThumbnailViewer,HorizontalAlignment.Stretch,expand:true),
                 new StackLayoutItem(ButtonTable(),HorizontalAlignment.Stretch,expand:false)

                }
            };
        }

        /// <summary>
        /// Each size button is disabled while its size is in use. With 60 results, page 1 shows
        /// "1-25 of 60" and page 3 shows "51-60 of 60". On page 3, Next is disabled because 3 * 25
        /// = 75 is not below 60.
        /// </summary>
        TableLayout ButtonTable()
        {
            int buttonWidth = 20;
            Button smallThumbnailButton = new Button
            {
                Image = ImageUtil.LoadAndResizeIcon(ImageResources.Small, 16, 16),
                Enabled = thumbnailsize != thumbnailsizeSmall,
                Width = buttonWidth,
            };
            Button largeThumbnailButton = new Button
            {
                Image = ImageUtil.LoadAndResizeIcon(ImageResources.Large, 16, 16),
                Enabled = thumbnailsize != thumbnailsizeLarge,
                Width = buttonWidth,
            };
            smallThumbnailButton.Click += (sender, e) =>
            {
                thumbnailsize = thumbnailsizeSmall;
                Content = MainLayout();
            };
            largeThumbnailButton.Click += (sender, e) =>
            {
                thumbnailsize = thumbnailsizeLarge;
                Content = MainLayout();
            };

            Button previousPageButton = new Button
            {
                Text = "<-",
                Enabled = _currentPage > 1,
                Width = buttonWidth,
            };
            Button nextPageButton = new Button
            {
                Text = "->",
                Enabled = _currentPage * _imagesPerPage < _resultManager.RenderResultsList.Count,
                Width = buttonWidth,
            };
            previousPageButton.Click += (sender, e) =>
            {
                if (_currentPage > 1)
                {
                    _currentPage--;
                    Content = MainLayout();
                }
            };

            nextPageButton.Click += (sender, e) =>
            {
                if (_currentPage * _imagesPerPage < _resultManager.RenderResultsList.Count)
                {
                    _currentPage++;
                    Content = MainLayout();
                }
            };
            int totalResults = _resultManager.RenderResultsList.Count;
            int startResult = (_currentPage - 1) * _imagesPerPage + 1;
            int endResult = Math.Min(_currentPage * _imagesPerPage, totalResults);
            Label pageIndicatorLabel = new Label
            {
                Text = $"{startResult}-{endResult} of {totalResults}",
                VerticalAlignment = VerticalAlignment.Top,
                TextAlignment = TextAlignment.Center,
            };
            TableRow row = new TableRow();
            row.Cells.Add(new TableCell(previousPageButton, scaleWidth: false));
            row.Cells.Add(new TableCell(pageIndicatorLabel, scaleWidth: true));
            row.Cells.Add(new TableCell(nextPageButton, scaleWidth: false));

            // This empty cell scales to take the free space, which pushes the two size buttons to
            // the right end of the row.
            row.Cells.Add(new TableCell(null, scaleWidth: true));
            row.Cells.Add(new TableCell(smallThumbnailButton, scaleWidth: false));
            row.Cells.Add(new TableCell(largeThumbnailButton, scaleWidth: false));


            return new TableLayout(row);
        }

        /// <summary>
        /// Page 2 skips 25 results and takes up to 25. Skip and Take past the end of the list
        /// return fewer items or none.
        /// </summary>
        private List<RenderResult> GetPagedResults()
        {
            return _resultManager.RenderResultsList.Skip((_currentPage - 1) * _imagesPerPage).Take(_imagesPerPage).ToList();
        }
    }
    public class ScrollableThumbnailViewer : Scrollable
    {
        public ScrollableThumbnailViewer(List<RenderResult> renderResults, int thumbnailSize, int parentWidth)
        {
            if (parentWidth <= 0)
            {
                parentWidth = 200;
            }
            int showWidth = parentWidth;
            int innerPadding = 5;
            int outerPadding = 5;
            // Fits as many columns as the width allows, and then widens the thumbnails to fill it.
            // With width 300 and size 100, (300 - 10) / 105 = 2 columns, and the size becomes
            // (int)(290 / 2 - 7.5) = 137. With size 50, 290 / 55 = 5 columns and the size stays at
            // (int)(58 - 7.5) = 50. Math.Max keeps at least one column when the width is smaller
            // than one thumbnail.
            int columnCount = Math.Max(1, (showWidth - outerPadding * 2) / (thumbnailSize + innerPadding));
            thumbnailSize = (int)((showWidth - outerPadding * 2) / columnCount - innerPadding * 1.5);
            var tableLayout = new TableLayout
            {
                Spacing = new Size(innerPadding, innerPadding),
                Padding = new Padding(outerPadding)
            };

            TableRow currentRow = new TableRow();

            for (int i = 0; i < renderResults.Count; i++)
            {
                var control = new ResultThumbnailControl(renderResults[i], thumbnailSize);

                currentRow.Cells.Add(new TableCell(control, false));

                // A row is added to the table as soon as it holds columnCount cells, and a new row
                // is started.
                if (currentRow.Cells.Count >= columnCount)
                {
                    tableLayout.Rows.Add(currentRow);
                    currentRow = new TableRow();
                }
            }
            // A last, partly filled row is padded with empty cells up to columnCount, so it has as
            // many cells as the full rows. An empty result list produces a table with no rows.
            if (currentRow.Cells.Count > 0)
            {
                while (currentRow.Cells.Count < columnCount)
                {
                    currentRow.Cells.Add(null);
                }
                tableLayout.Rows.Add(currentRow);
            }

            // The table is not stretched to the viewport. It keeps its own size, and the
            // Scrollable scrolls when the table is larger.
            Border = BorderType.None;
            ExpandContentWidth = false;
            ExpandContentHeight = false;
            Content = tableLayout;
        }
    }
}
