/*
 * Attached Keyword and TopicId properties let WPF elements open a Windows Forms help file. Setting
 * either one binds ApplicationCommands.Help on the element. When the command runs, the handler
 * reads those properties from the element that raised it and shows help from File, owned by
 * Parent. File must be set first, or the command does nothing.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Forms;
using WFHelp = System.Windows.Forms.Help;

namespace PDXpert.Client
{
  public static class Help
  {
    public static readonly DependencyProperty KeywordProperty = DependencyProperty.RegisterAttached(
      "Keyword",
      typeof( string ),
      typeof( Help ),
      new UIPropertyMetadata( null, OnKeywordChanged ) );

    public static string File { get; set; }
    public static Control Parent { get; set; }

    public static string GetKeyword( UIElement obj )
    {
      return (string)obj.GetValue( KeywordProperty );
    }

    public static void SetKeyword( UIElement obj, string value )
    {
      obj.SetValue( KeywordProperty, value );
    }

    /// <summary>
    /// Both properties share this handler. Each change, not only the first, adds another binding,
    /// and a sender that is not a UIElement gets none.
    /// </summary>
    static void OnKeywordChanged( DependencyObject sender, DependencyPropertyChangedEventArgs e )
    {
      UIElement element = sender as UIElement;

      if( element != null )
      {
        element.CommandBindings.Add(
          new CommandBinding( ApplicationCommands.Help, Executed, CanExecute ) );
      }
    }

    public static readonly DependencyProperty TopicIdProperty = DependencyProperty.RegisterAttached(
      "TopicId",
      typeof( string ),
      typeof( Help ),
      new UIPropertyMetadata( null, OnKeywordChanged ) );

    public static string GetTopicId( UIElement obj )
    {
      return (string)obj.GetValue( TopicIdProperty );
    }

    public static void SetTopicId( UIElement obj, string value )
    {
      obj.SetValue( TopicIdProperty, value );
    }

    static void CanExecute( object sender, CanExecuteRoutedEventArgs args )
    {
      // The command is always enabled, even when File is empty or neither property is set.
      args.CanExecute = true;
    }

    static void Executed( object sender, ExecutedRoutedEventArgs args )
    {
      if( String.IsNullOrEmpty( Help.File ) )
        return;

      // OriginalSource is used rather than sender, so the properties are read from the element
      // that raised the command, which may be a child of the bound element.
      UIElement element = args.OriginalSource as UIElement;

      if( element == null )
        return;

      String keyword = GetKeyword( element );

      // Keyword wins when both are set. If neither is found, Handled stays false and the command
      // keeps routing.
      if( keyword != null )
      {
        WFHelp.ShowHelp( Parent, File, keyword );
        args.Handled = true;
      }
      else
      {
        keyword = GetTopicId( element );

        if( keyword != null )
        {
          WFHelp.ShowHelp( Parent, File, HelpNavigator.TopicId, keyword );
          args.Handled = true;
        }
      }
    }
  }
}
