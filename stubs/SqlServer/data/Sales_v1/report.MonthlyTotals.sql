create procedure report.MonthlyTotals
as
select month(placedOn), sum(total) from dbo.Orders group by month(placedOn)
