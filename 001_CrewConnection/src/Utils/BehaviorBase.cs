/*
 * Base class for Xamarin.Forms behaviors: it keeps a reference to the element it is attached to
 * and copies that element's BindingContext onto itself, so bindings declared on the behavior
 * resolve against the same object as the element.
 */
using System;
using Xamarin.Forms;

namespace CrewConnection.Utils
{
    public class BehaviorBase<T> : Behavior<T> where T: BindableObject
    {
        public T AssociatedObject { get; private set; }

        protected override void OnAttachedTo(T bindable)
        {
            base.OnAttachedTo(bindable);
            AssociatedObject = bindable;

            if (bindable.BindingContext != null)
                BindingContext = bindable.BindingContext;

            // Subscribed on attach and removed on detach, so every later context change on the
            // element is copied across by the override below.
            bindable.BindingContextChanged += OnBindingContextChanged;
        }

        protected override void OnDetachingFrom(T bindable)
        {
            base.OnDetachingFrom(bindable);
            bindable.BindingContextChanged -= OnBindingContextChanged;
            AssociatedObject = null;
        }

        void OnBindingContextChanged(object sender, EventArgs e) => OnBindingContextChanged();

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            BindingContext = AssociatedObject.BindingContext;
        }
    }
}
