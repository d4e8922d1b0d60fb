namespace WorksConverter.App.Views;

/// <summary>Sends a rating and a short review.</summary>
public sealed class ReviewWindow : FeedbackWindow
{
    public ReviewWindow() : base("review", "Leave a Review", "How was your conversion? Pick a rating and tell us in a few words.") { }
}
