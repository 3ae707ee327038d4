/*
 * Modal dialog, built entirely in code, where the cashier enters a promotion code and an amount of
 * bonuses to spend on the current receipt. An optional preview function is called on each code
 * edit to refresh the balance caption, and again on Apply to validate the code and amount
 * together. PromotionCode and Spend are set only when Apply succeeds, which also sets DialogResult
 * to true.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using OutPOSt.Models;
using OutPOSt.Infrastructure;

namespace OutPOSt.Views {
 public sealed class SaleBenefitsWindow:Window{
  /// <summary>
  /// Read by the caller after ShowDialog returns true. On Cancel or window close they keep their
  /// defaults, null and 0.
  /// </summary>
  public string PromotionCode{get;private set;} public decimal Spend{get;private set;}
  readonly TextBox _code=new TextBox(),_spend=new TextBox();
  /// <summary>
  /// Passes a null preview, so Apply checks Spend against quote.MaximumSpend instead.
  /// </summary>
  public SaleBenefitsWindow(string code,decimal spend,LoyaltyCartQuote quote,bool customerSelected):this(code,spend,quote,customerSelected,null){}
  /// <summary>
  /// Spend is shown as "0.##", so 12.50 appears as "12.5". The spend box is enabled only when
  /// quote.Settings.Enabled is set and a customer is selected; otherwise Apply uses 0. Code edits
  /// call preview with spend 0, and any exception text replaces the caption. Apply rejects negative
  /// amounts and any amount that PromotionCalculator.Money changes. It then requires that a
  /// supplied preview does not throw; without one, Spend may not exceed MaximumSpend, so 60 against
  /// 50 fails. Errors keep the dialog open.
  /// </summary>
  public SaleBenefitsWindow(string code,decimal spend,LoyaltyCartQuote quote,bool customerSelected,Func<string,decimal,LoyaltyCartQuote> preview){Title="Акції, промокод та бонуси";Width=500;Height=350;MinWidth=340;MinHeight=250;WindowStartupLocation=WindowStartupLocation.CenterOwner;Background=ModernWorkspaceUi.Brush("BgBrush");Grid r=new Grid{Margin=new Thickness(10)};r.RowDefinitions.Add(new RowDefinition{Height=new GridLength(1,GridUnitType.Star)});r.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});Content=r;StackPanel p=new StackPanel();r.Children.Add(ModernWorkspaceUi.Scroll(p));p.Children.Add(ModernWorkspaceUi.Text(Title,18,true,"TextBrush",false));_code.Text=code??"";_spend.Text=spend.ToString("0.##");ModernCompactUi.Input(_code);ModernCompactUi.Input(_spend);PromotionEditWindow.Field(p,"Промокод (регістр не враховується)",_code);var caption=ModernWorkspaceUi.Text(customerSelected?"Баланс: "+quote.Balance.ToString("N2")+" · Доступно для поточного чека: "+quote.MaximumSpend.ToString("N2"):"Для використання бонусів спочатку оберіть клієнта.",12,false,"TextBrush",false);p.Children.Add(caption);if(preview!=null)_code.TextChanged+=(s,e)=>{try{var q=preview(_code.Text.Trim(),0);caption.Text=customerSelected?"Баланс: "+q.Balance.ToString("N2")+" · Доступно: "+q.MaximumSpend.ToString("N2"):"Для використання бонусів спочатку оберіть клієнта.";}catch(Exception ex){caption.Text=ex.Message;}};PromotionEditWindow.Field(p,LocalizationService.T("Використати бонусів як знижку, грн"),_spend);_spend.IsEnabled=quote.Settings.Enabled&&customerSelected;p.Children.Add(ModernWorkspaceUi.Text("Зміна промокоду може змінити допустиму суму бонусів. Після підтвердження каса перерахує чек. Не нараховані за цей чек бонуси ще не можна витрачати.",11,false,"MutedBrush",false));StackPanel f=new StackPanel{Orientation=Orientation.Horizontal};Grid.SetRow(f,1);r.Children.Add(f);f.Children.Add(ModernWorkspaceUi.Button("Скасувати",Close,false));f.Children.Add(ModernWorkspaceUi.Button("Прибрати бонуси",()=>_spend.Text="0",false));f.Children.Add(ModernWorkspaceUi.Button("Застосувати",()=>{try{PromotionCode=_code.Text.Trim();Spend=_spend.IsEnabled?PromotionEditWindow.Number(_spend.Text):0m;if(Spend<0||PromotionCalculator.Money(Spend)!=Spend)throw new InvalidOperationException("Вкажіть невід’ємну суму бонусів, до двох знаків.");if(preview!=null)preview(PromotionCode,Spend);else if(Spend>quote.MaximumSpend)throw new InvalidOperationException("Сума перевищує доступні бонуси.");DialogResult=true;}catch(Exception ex){MessageBox.Show(this,ex.Message,"Перевірте бонуси",MessageBoxButton.OK,MessageBoxImage.Warning);}},true));ReplenishmentUi.FitDialog(this);}
 }
}
