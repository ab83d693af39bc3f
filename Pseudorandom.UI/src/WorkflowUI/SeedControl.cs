using System;
using Eto.Drawing;
using Eto.Forms;
using Pseudorandom.Common.PromptManagement;
using Pseudorandom.UI.Util;


namespace Pseudorandom.UI.WorkflowUI
{
    /// <summary>
    /// Provides a numeric stepper that allows users to change the seed value in the Pseudorandom system.
    /// </summary>
    internal class SeedControl : ManagedControl
    {
        /// <summary>
        /// Shared prompt manager; the stepper binds straight to its Seed property.
        /// </summary>
        private readonly PromptManager _promptManager;

        /// <summary>
        /// Constructor that subscribes to the `OnPseudorandomModelPropertyChanged` event,
        /// and populates the `Content` with the main layout.
        /// </summary>
        public SeedControl()
        {
            // The service locator must already be set, or this line throws.
            _promptManager = ServiceLocatorProvider.ServiceLocator.GetPromptManager();
            // The handler is never removed, so the manager keeps this control reachable for as
            // long as it lives.
            _promptManager.PropertyChanged += OnPseudorandomModelPropertyChanged;

            Content = MainLayout();
        }

        /// <summary>
        /// Method called when a property changed event is fired. Updates the data context for
        /// the control.
        /// </summary>
        /// <param name="sender">The object that triggered the event.</param>
        /// <param name="e">The event arguments.</param>
        internal override void OnPseudorandomModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Resetting the data context on every change makes context-bound values re-read the
            // manager.
            DataContext = _promptManager;
        }
        /// <summary>
        /// Create a numeric stepper with binding to the seed and a button that picks a random seed.
        /// </summary>
        /// <returns>The created layout.</returns>
        internal override Panel MainLayout()
        {
            // The stepper is clamped to the manager's seed range and has no decimal places, so it
            // only offers whole seeds.
            var intStepper = new NumericStepper
            {
                Value = _promptManager.Seed,
                MinValue = PromptManager.MinSeed,
                MaxValue = PromptManager.MaxSeed,
                DecimalPlaces = 0
            };
            // Two-way binding: typing into the stepper writes Seed, and changes to Seed update the
            // stepper.
            intStepper.ValueBinding.Bind(_promptManager, r=>r.Seed,DualBindingMode.TwoWay);

            var randomSeedButton = new Button
            {
                Text = "Random Seed"
            };

            // The seed is set through the stepper rather than on the manager, so the same binding
            // and range clamping apply.
            randomSeedButton.Click += (sender, e) =>
            {
                // Generate a random integer between 1,000,000,000 and Int32.MaxValue
                 int randomValue = new Random().Next(1000000000, Int32.MaxValue);

                // Next's upper bound is exclusive, so Int32.MaxValue itself is never drawn, e.g.
                // 1000000000 to 2147483646.
                intStepper.Value = randomValue;
            };
            return new StackLayout
            {
                Orientation = Orientation.Horizontal,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Spacing = 5,
                Items =
                {
                    new StackLayoutItem(intStepper, HorizontalAlignment.Stretch,expand:true) { VerticalAlignment = VerticalAlignment.Center },
                    new StackLayoutItem(randomSeedButton, HorizontalAlignment.Right, expand:false){ VerticalAlignment = VerticalAlignment.Center}
                }
            };

        }
        
    }
}
