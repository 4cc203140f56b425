<task_call>TASK %instance_name%;</task_call>
